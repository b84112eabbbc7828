using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace TalviLor
{
    /// <summary>
    /// What the server tells of a page: the video's description and the files it can be had as.
    /// </summary>
    public class VideoObject
    {
        public VideoInfo Info { get; set; }

        public List<VideoLinkInfo> Links { get; set; }

        /// <summary>
        /// A name for the video that is the same each time it is looked up and differs between
        /// videos: hex digits of a hash of its title, thumbnail address and duration.
        /// </summary>
        public static String NordeViaHashCode(VideoObject videoObject)
        {
            String key = String.Join("\n", videoObject.Info.Title, videoObject.Info.Thumbnail, videoObject.Info.Duration.ToString());

            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-", "").ToLowerInvariant();
            }
        }
    }

    public class VideoInfo
    {
        public String Title { get; set; }

        public String Thumbnail { get; set; }

        /// <summary>
        /// In seconds.
        /// </summary>
        public Int64 Duration { get; set; }
    }
}
