/*
 * Common base holding the request payload each cloud job hands to submission.
 */
namespace Analyze.Render
{
    using Autodesk.DesignScript.Runtime;

    [IsVisibleInDynamoLibrary(false)]
    public abstract class AbstractCloudRenderingJob
    {
        public RevitRaaS.Rendering InternalRendering { get; set; }
    }
}
