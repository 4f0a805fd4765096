/*
 * Builds a plain cloud render request for a named view at a chosen size, type and quality, to be
 * passed to CloudRendering.Run together with other jobs. It does no network work. The storage
 * folder is left empty here and filled in when the submission header is built.
 */
namespace Analyze.Render
{
    using System.Collections.Generic;
    using Autodesk.DesignScript.Runtime;

    public class CloudRenderingJob : AbstractCloudRenderingJob
    {
        /// <summary>
        /// Width and height are the pixel resolution. Values below 150 throw while 150 is accepted,
        /// and a null or empty view name also throws.
        /// </summary>
        public static CloudRenderingJob ByViewNameWidthHeight(string viewName, int width, int height, RenderType renderType, RenderQuality renderQuality)
        {
            var type = renderType.Stringify();
            var quality = renderQuality.Stringify();

            if (width < 150)
            {
                throw new System.Exception("The width must be greater than 150");
            }

            if (height < 150)
            {
                throw new System.Exception("The height must be greater than 150");
            }

            if (string.IsNullOrEmpty(viewName))
            {
                throw new System.Exception("The viewname is empty.");
            }

            // Actions run the render and then the tone map, which keeps its default settings, and
            // exposure is fixed to "Advanced". There is no energy block, unlike the daylighting
            // job, so type and quality come from the caller.
            var rendering = new RevitRaaS.Rendering()
                               {
                                   ImageInfo =
                                       new RevitRaaS.ImageInfo()
                                           {
                                               Actions = new List<string>() { "Render", "ToneMap" },
                                               ImageParams =
                                                   new RevitRaaS.ImageParams()
                                                       {
                                                           RenderResolutionX = width, 
                                                           RenderResolutionY = height, 
                                                           ResultFileName = ""
                                                       },
                                               Render =
                                                   new RevitRaaS.Render()
                                                       {
                                                           RenderingType = type, 
                                                           RenderCameraName = viewName, 
                                                           ExposureType = "Advanced", 
                                                           RenderQuality = quality
                                                       },
                                               ToneMap = new RevitRaaS.ToneMap(),
                                               Storage =
                                                   new RevitRaaS.Storage()
                                                       {
                                                           StorageFolderUrl = "",
                                                           Type = "Nitrogen"
                                                       }
                                           }
                               };
        
            return new CloudRenderingJob(rendering);
        }

        /// <summary>
        /// Internal, so outside code must use the validating factory.
        /// </summary>
        internal CloudRenderingJob(RevitRaaS.Rendering render)
        {
            this.InternalRendering = render;
        }
    }
}
