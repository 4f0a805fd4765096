using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.Revit;
using System.Net;
using System.Collections.Specialized;
using System.IO;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using System.Globalization;
using System.Diagnostics;
using System.Threading;
using System.CodeDom.Compiler;
using System.ComponentModel;
using Autodesk.RaaS.Service.Mini;

namespace RevitRaaS
{
    class NitrogenRestClient
    {
        private const string CONSUMERKEY_STAGING = "YOUR_STAGING_CONSUMER_KEY";

        private const string CONSUMERSECRET_STAGING = "YOUR_STAGING_CONSUMER_SECRET";

        /// <summary>
        /// Put your consumer key here.
        /// </summary>
        private const string CONSUMERKEY = "YOUR_CONSUMER_KEY";

        /// <summary>
        /// Put your consumer secret here.
        /// </summary>
        private const string CONSUMERSECRET = "YOUR_CONSUMER_SECRET";

        internal static StorageResponse List(AdWebServicesBase adServiceUI, string userId,
            string serviceId, string folderId)
        {
            string url = GetStoredItemUrl(StorageItemType.Folder, userId, serviceId,
                folderId, null);
            string parameters = SignUrl(adServiceUI, url, HttpMethod.Get);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url + parameters);
            req.Method = "GET";
            
            return HandleRequest(ref req);
        }

        internal static StorageResponse CreateFolder(string folderName, AdWebServicesBase adServiceUI,
                   string userId, string serviceId, string folderId, Dictionary<string, string> metadata)
        {

            string url = GetStoredItemUrl(StorageItemType.Folder, userId, serviceId, folderId,
                null);
            string parameters = SignUrl(adServiceUI, url, HttpMethod.Post);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url + parameters);
            req.Method = "POST";
            req.ContentLength = 0;
            req.Headers.Add(NitrogenConstants.X_ADS_NAME, HttpUtility.UrlEncode(folderName));

            if (metadata != null)
            {
                foreach (KeyValuePair<string, string> meta in metadata)
                {
                    req.Headers.Add(meta.Key, HttpUtility.UrlEncode(meta.Value));
                }
            }
               
            return HandleRequest(ref req);
        }

        internal static StorageResponse UploadFile(AdWebServicesBase adServiceUI, string userId,
            string serviceId, string folderId, string file, Dictionary<string, string> metadata)
        {
            string url = GetStoredItemUrl(StorageItemType.File, userId, serviceId, folderId, 
                null);
            string parameters = SignUrl(adServiceUI, url, HttpMethod.Post);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url + parameters);

            if (metadata != null)
            {
                foreach (KeyValuePair<string, string> meta in metadata)
                {
                    req.Headers.Add(meta.Key, HttpUtility.UrlEncode(meta.Value));
                }
            }

            string boundaryString = "----------------------------" + DateTime.Now.Ticks.ToString("x");
            string boundaryLine = "\r\n--" + boundaryString + "\r\n";
            req.ContentType = "multipart/form-data; boundary=" + boundaryString;
            req.Method = "POST";
    
            req.KeepAlive = true;
            req.Timeout = Timeout.Infinite;
            req.ServicePoint.Expect100Continue = false;
            req.AllowWriteStreamBuffering = false;       

            Stream memoryStream = new MemoryStream();
            BinaryWriter requestWriter = new BinaryWriter(memoryStream);
            requestWriter.Write(boundaryLine);

            Stream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);
            string filename = Path.GetFileName(file);
            string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";
            AddFileToMultiPartBody(requestWriter, "\r\n--" + boundaryString + "--\r\n", headerTemplate, 
                filename, fileStream);
           
            req.ContentLength = memoryStream.Length;

            Stream requestStream = req.GetRequestStream();

            memoryStream.Position = 0;
            byte[] tempBuffer = new byte[memoryStream.Length];
            memoryStream.Read(tempBuffer, 0, tempBuffer.Length);
            memoryStream.Close();

            requestStream.Write(tempBuffer, 0, tempBuffer.Length);
            requestWriter.Close();
            requestStream.Close();
            
            return HandleRequest(ref req);
        }
        
        internal static StorageResponse ExtractStorageResponse(WebResponse response)
        {
            StorageResponse storageResponse = new StorageResponse();
           
            //In a file upload request, the response will include a header field
            //that points to the location of the folder where the file is stored.          
            WebHeaderCollection headers = response.Headers;
            if (string.IsNullOrEmpty(headers.Get(NitrogenConstants.X_ADS_ID)))
            {
                storageResponse.HasParent = false;
            }
            else
            {
                StorageElement parentFolder = new StorageElement(response.Headers);
                parentFolder.IsFolder = true; //must be true since parent is always a folder.
                storageResponse.HasParent = true;
                storageResponse.ParentFolder = parentFolder;            
            }
            
            //Now we can parse the main response and extract the necessary information.
            XmlSerializer ser = new XmlSerializer(typeof(Response));
            Response autodeskResponse = (Response)ser.Deserialize(XmlReader.Create(response.GetResponseStream()));            
            storageResponse.Response = autodeskResponse; //add the main response.

            return storageResponse;
        }

        internal static bool IsFolderExisted(string folderName, StorageResponse response,
                                             out string folderID)
        {
            if (response.Response.Folders != null)
            {
                foreach (Folder folder in response.Response.Folders)
                {
                    if (HttpUtility.UrlDecode(folder.name) == folderName)
                    {
                        folderID = folder.id;
                        return true;
                    }
                }
            }

            folderID = null;
            return false;
        }

        internal static string GetStoredItemUrl(StorageItemType type, string userId,
            string serviceId, string folderId, string fileId)
        {
            string url = null;

            if (type == StorageItemType.File)
            {
                    url = NitrogenConstants.StorageLocation + "/files/v1/user/" +
                        userId + "/service/" + serviceId + "/folder/" + folderId;

                if (!string.IsNullOrEmpty(fileId))
                {
                    url = url + "/file/" + fileId;
                }
            }
            else if (type == StorageItemType.Folder)
            {
                url = NitrogenConstants.StorageLocation + "/folders/v1/user/" +
                    userId + "/service/" + serviceId + "/folder/" + folderId;
             
            }
            return url;
        }

        private static void AddFileToMultiPartBody(BinaryWriter requestWriter, 
            string boundaryLine, string headerTemplate, string filename, Stream stream)
        {
            string mimeType = "application/octet-stream";
          
            string header = string.Format(CultureInfo.InvariantCulture,
                headerTemplate, "file", filename, mimeType);
            byte[] headerBytes = Encoding.UTF8.GetBytes(header);
            byte[] boundaryBytes = Encoding.UTF8.GetBytes(boundaryLine);
            requestWriter.Write(headerBytes);

            byte[] buffer = new byte[4096];
            int bytesRead = 0;
            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) != 0)
                requestWriter.Write(buffer, 0, bytesRead);

            requestWriter.Write(boundaryBytes);
            stream.Close();
        }

        private static StorageResponse HandleRequest(ref HttpWebRequest request)
        {
            WebResponse response = null;

            try
            {
                response = request.GetResponse();

                if (response != null)
                {
                    return ExtractStorageResponse(response);
                }
            }
            catch (Exception )
            {
                throw;
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }
            return null;
        }

        internal static string SignUrl(AdWebServicesBase adServiceUI, string url,
           HttpMethod method)
        {
            if (!adServiceUI.IsLoggedIn())
            {
                //Authentication exception can be defined to handle this situation
                throw new AuthenticationException();
            }

            List<RequestParam> parameters = new List<RequestParam>();
           
            string consumerKey = (Config.DeployForProduction) ? 
                CONSUMERKEY : CONSUMERKEY_STAGING;
            string consumerSecret = (Config.DeployForProduction) ?
                CONSUMERSECRET : CONSUMERSECRET_STAGING;

            return adServiceUI.SignRequest(url, parameters, method, ParsingMode.Json, 
                consumerKey, consumerSecret);
        }
    }

    [GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace = "http://ns.autodesk.com/storage/v1")]
    [XmlRootAttribute(Namespace = "http://ns.autodesk.com/storage/v1", IsNullable = false)]
    public class Response
    {
        private int itemsPerPageField;

        private bool itemsPerPageFieldSpecified;

        private long startIndexField;

        private bool startIndexFieldSpecified;

        private long totalResultsField;

        private bool totalResultsFieldSpecified;

        private File[] filesField;

        private Folder[] foldersField;

        private string errorField;


        public int itemsPerPage
        {
            get
            {
                return this.itemsPerPageField;
            }
            set
            {
                this.itemsPerPageField = value;
            }
        }


        [XmlIgnoreAttribute()]
        public bool itemsPerPageSpecified
        {
            get
            {
                return this.itemsPerPageFieldSpecified;
            }
            set
            {
                this.itemsPerPageFieldSpecified = value;
            }
        }


        public long startIndex
        {
            get
            {
                return this.startIndexField;
            }
            set
            {
                this.startIndexField = value;
            }
        }


        [XmlIgnoreAttribute()]
        public bool startIndexSpecified
        {
            get
            {
                return this.startIndexFieldSpecified;
            }
            set
            {
                this.startIndexFieldSpecified = value;
            }
        }


        public long totalResults
        {
            get
            {
                return this.totalResultsField;
            }
            set
            {
                this.totalResultsField = value;
            }
        }


        [XmlIgnoreAttribute()]
        public bool totalResultsSpecified
        {
            get
            {
                return this.totalResultsFieldSpecified;
            }
            set
            {
                this.totalResultsFieldSpecified = value;
            }
        }

        [XmlArrayItemAttribute(IsNullable = false)]
        public File[] Files
        {
            get
            {
                return this.filesField;
            }
            set
            {
                this.filesField = value;
            }
        }


        [XmlArrayItemAttribute(IsNullable = false)]
        public Folder[] Folders
        {
            get
            {
                return this.foldersField;
            }
            set
            {
                this.foldersField = value;
            }
        }


        public string error
        {
            get
            {
                return this.errorField;
            }
            set
            {
                this.errorField = value;
            }
        }
    }


    [GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace = "http://ns.autodesk.com/storage/v1")]
    [XmlIncludeAttribute(typeof(Folder))]
    [XmlIncludeAttribute(typeof(File))]
    public class StoredItem
    {

        private Attribute[] attributesField;

        private string nameField;

        private string idField;

        private string parentIdField;

        private string ownerIdField;

        private string ownerNameField;

        private System.DateTime createdField;

        private bool createdFieldSpecified;

        private System.DateTime modifiedField;

        private bool modifiedFieldSpecified;
       
        [XmlArrayItemAttribute(IsNullable = false)]
        public Attribute[] Attributes
        {
            get
            {
                return this.attributesField;
            }
            set
            {
                this.attributesField = value;
            }
        }

        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }


        public string id
        {
            get
            {
                return this.idField;
            }
            set
            {
                this.idField = value;
            }
        }


        public string parentId
        {
            get
            {
                return this.parentIdField;
            }
            set
            {
                this.parentIdField = value;
            }
        }

        public string ownerId
        {
            get
            {
                return this.ownerIdField;
            }
            set
            {
                this.ownerIdField = value;
            }
        }

        public string ownerName
        {
            get
            {
                return this.ownerNameField;
            }
            set
            {
                this.ownerNameField = value;
            }
        }


        public System.DateTime created
        {
            get
            {
                return this.createdField;
            }
            set
            {
                this.createdField = value;
            }
        }


        [XmlIgnoreAttribute()]
        public bool createdSpecified
        {
            get
            {
                return this.createdFieldSpecified;
            }
            set
            {
                this.createdFieldSpecified = value;
            }
        }


        public System.DateTime modified
        {
            get
            {
                return this.modifiedField;
            }
            set
            {
                this.modifiedField = value;
            }
        }


        [XmlIgnoreAttribute()]
        public bool modifiedSpecified
        {
            get
            {
                return this.modifiedFieldSpecified;
            }
            set
            {
                this.modifiedFieldSpecified = value;
            }
        }
    }


    [GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace = "http://ns.autodesk.com/storage/v1")]
    public class File : StoredItem
    {

        private long fileSizeField;

        private bool fileSizeFieldSpecified;

        private string mimeTypeField;

        private string aclField;

        private string hashField;

        public string acl
        {
            get
            {
                return this.aclField;
            }
            set
            {
                this.aclField = value;
            }
        }

        public string hash
        {
            get
            {
                return this.hashField;
            }
            set
            {
                this.hashField = value;
            }
        }


        public long fileSize
        {
            get
            {
                return this.fileSizeField;
            }
            set
            {
                this.fileSizeField = value;
            }
        }


        [XmlIgnoreAttribute()]
        public bool fileSizeSpecified
        {
            get
            {
                return this.fileSizeFieldSpecified;
            }
            set
            {
                this.fileSizeFieldSpecified = value;
            }
        }


        public string mimeType
        {
            get
            {
                return this.mimeTypeField;
            }
            set
            {
                this.mimeTypeField = value;
            }
        }
    }


    [GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace = "http://ns.autodesk.com/storage/v1")]
    public class Attribute
    {

        private string nameField;

        private string valueField;

        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        public string value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }
    }


    [GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace = "http://ns.autodesk.com/storage/v1")]
    public class Folder : StoredItem
    {
    }
    
    class StorageElement
    {
        private string m_name;
        private long m_size;
        private DateTime m_modified;
        private string m_modifiedBy;
        private List<string> m_tags;
        private int m_version;
        private string m_mimeType;
        private string m_parent;
        private string m_iconUrl;
        private string m_id;
        private bool m_isFolder;
        private List<Attribute> m_metadata;

        #region Public Information

        internal string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        internal long Size
        {
            get { return m_size; }
            set { m_size = value; }
        }

        internal DateTime Modified
        {
            get { return m_modified; }
            set { m_modified = value; }
        }

        internal string ModifiedBy
        {
            get { return m_modifiedBy; }
            set { m_modifiedBy = value; }
        }

        internal List<string> Tags
        {
            get { return m_tags; }
            set { m_tags = value; }
        }

        internal int Version
        {
            get { return m_version; }
            set { m_version = value; }
        }

        internal string MimeType
        {
            get { return m_mimeType; }
            set { m_mimeType = value;  }
        }

        internal string Parent
        {
            get { return m_parent; }
            set { m_parent = value; }
        }

        internal string IconUrl
        {
            get { return m_iconUrl; }
            set { m_iconUrl = value; }
        }

        internal string Id
        {
            get { return m_id; }
            set { m_id = value; }
        }

        internal bool IsFolder
        {
            get { return m_isFolder; }
            set { m_isFolder = value; }
        }

        #endregion

        internal List<Attribute> Attributes
        {
            get { return m_metadata; }
            set { m_metadata = value; }
        }

        internal StorageElement()
        {
        }

        internal StorageElement(NameValueCollection headers)
        {
            this.Name = headers.Get(NitrogenConstants.X_ADS_NAME);
            this.Id = headers.Get(NitrogenConstants.X_ADS_ID);
            this.Parent = headers.Get(NitrogenConstants.X_ADS_PARENTID);
            this.ModifiedBy = headers.Get(NitrogenConstants.X_ADS_OWNERID);
            this.Attributes = new List<Attribute>();

            foreach (string key in headers.Keys)
            {
                if(key.StartsWith(NitrogenConstants.X_ADS_META_PREFIX))
                {
                    Attribute att = new Attribute();
                    att.name = key;
                    att.value = headers.Get(key);
                    this.Attributes.Add(att);
                }
            }            
        }
    }

    class StorageResponse
    {
        private bool m_hasParent;
        private StorageElement m_parentFolder;
        private Response m_response;

        internal bool HasParent
        {
            get { return m_hasParent; }
            set { m_hasParent = value; }
        }

        internal StorageElement ParentFolder
        {
            get { return m_parentFolder; }
            set { m_parentFolder = value; }
        }

        internal Response Response
        {
            get { return m_response; }
            set { m_response = value; }
        }
    }
}
