using System;
using System.Runtime.Serialization;

namespace NeonRenderingServiceAPI
{
    /// <summary>
    /// One submitted job as the rendering service answers it.
    /// </summary>
    [DataContract]
    public class JobIdNamePair
    {
        [DataMember]
        public string id;
        [DataMember]
        public string name;
    }

    public class UploadException : Exception
    {
        public UploadException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The rendering service refused a submission: it needs more credits than the quota holds.
    /// </summary>
    public class QuotaUnavailableException : Exception
    {
        public QuotaUnavailableException(string message) : base(message)
        {
        }
    }
}
