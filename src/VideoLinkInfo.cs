using System;

namespace TalviLor
{
    /// <summary>
    /// One file a video can be downloaded as. IsVideo 1: video without sound, joined with a sound
    /// track; IsAudio 1: sound only; both 0: a file ready as it is.
    /// </summary>
    public class VideoLinkInfo
    {
        public String Url { get; set; }

        public String Format { get; set; }

        public String Quality { get; set; }

        /// <summary>
        /// In bytes; null while unknown.
        /// </summary>
        public Int64? Size { get; set; }

        public Int32 IsVideo { get; set; }

        public Int32 IsAudio { get; set; }

        public VideoLinkInfo Clone()
        {
            return (VideoLinkInfo)MemberwiseClone();
        }

        /// <summary>
        /// The formats list's text, in columns for its fixed-width font: "mp4   720p     12.5 МБ".
        /// </summary>
        public override String ToString()
        {
            String size = (Size == null) ? "" : ValuesBeautifier.GetDisplaySizeShortString(Size.Value) + " " + ValuesBeautifier.GetDisplaySizeShortMeasure(Size.Value);

            return String.Format("{0,-5} {1,-8} {2}", Format, Quality, size).TrimEnd();
        }
    }
}
