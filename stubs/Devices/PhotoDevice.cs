// Stand-in for the device's camera and photo library: the picture is the file that the MOMENTS_PHOTO
// environment variable names; with no setting, or no such file, there is no picture, as when the user cancels.
using System;
using System.IO;

namespace Devices
{
    public static class PhotoDevice
    {
        public const string PictureSetting = "MOMENTS_PHOTO";

        /// <summary>The path of the picture taken or picked, or null when there is none.</summary>
        public static string GetPicture(bool fromCamera)
        {
            string path = Environment.GetEnvironmentVariable(PictureSetting);
            return string.IsNullOrEmpty(path) || !File.Exists(path) ? null : path;
        }
    }
}
