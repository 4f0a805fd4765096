/*
 * Data contract classes whose public fields are marked for System.Runtime.Serialization; they
 * carry render results, price and quota, job status and HDR image data, and hold no logic.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RevitRaaS
{
    [DataContract()]
    public class RenderResponse
    {
        /// <summary>
        /// Stays null when a payload lacks this member, so callers must check before iterating.
        /// </summary>
        [DataMember()]
        public List<ImageInfo> renderings;
    }
    [DataContract()]
    public class RenderPrice
    {
        [DataMember()]
        public double price;
        [DataMember()]
        public string priceunit;
        [DataMember()]
        public double quota;
    }
    [DataContract()]
    public class JobInfo
    {
        /// <summary>
        /// Timestamps and durations stay raw strings and are never parsed here.
        /// </summary>
        [DataMember()]
        public string JobCreatedDate;
        [DataMember()]
        public string JobLastModifiedDate;
        [DataMember()]
        public string JobID;
        [DataMember()]
        public string ETA;
        [DataMember()]
        public string JobErrorStr;
        [DataMember()]
        public string JobStatus;
        [DataMember()]
        public string QueuedTime;
        [DataMember()]
        public string RenderTime;
        [DataMember()]
        public float Progress;
        [DataMember()]
        public int RetryCount;
        [DataMember()]
        public string WorkerID;
        [DataMember()]
        public int JobResultFileSize;
    }

    [DataContract]
    public class HDRData
    {
        [DataMember]
        public string ImageHDR;
        [DataMember]
        public string Metadata;
        [DataMember]
        public string ImageSeries;
        /// <summary>
        /// Data contract serializers skip field initializers, so this default applies only to
        /// objects built with new.
        /// </summary>
        [DataMember]
        public string PreviewHDR = "Nitrogen";
    }
}
