using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitRaaS
{
    public enum StorageItemType
    {
        File,
        Folder
    }

    /// <summary>
    /// States of a job at the rendering service, as its status replies name them.
    /// </summary>
    public enum RenderingStatus
    {
        Queued,
        Rendering,
        Finished,
        Error,
        Canceled
    }

    public class AuthenticationException : Exception
    {
        public AuthenticationException() : base("You are not signed in.")
        {
        }
    }

    /// <summary>
    /// The 3D views chosen for an export and the image size of each.
    /// </summary>
    public class RenderSetting
    {
        internal List<ViewNameID> ViewsList = new List<ViewNameID>();

        /// <summary>
        /// Image size by view id; a view given none takes ImageParams' default of 800 x 600.
        /// </summary>
        public List<RenderResolution> Resolutions = new List<RenderResolution>();

        /// <summary>
        /// Keeps only the views of the given ids, ordered by name, each with an image size, and hands the ids
        /// back in that order.
        /// </summary>
        public void checkImagesizeForSelection(ref List<int> viewIds)
        {
            var ids = viewIds;
            ViewsList = ViewsList.Where(v => ids.Contains(v.ViewId)).ToList();
            ViewsList.Sort();
            Resolutions.RemoveAll(r => !ids.Contains(r.Id));
            foreach (var id in ids.Where(id => Resolutions.All(r => r.Id != id)).ToList())
            {
                Resolutions.Add(new RenderResolution(id, 800, 600));
            }
            viewIds = ViewsList.Select(v => v.ViewId).ToList();
        }
    }
}
