using System;
using System.IO;
using Devices;
using SkiaSharp;
using UnityEngine;

namespace com.ixrinia.media.image
{
    /// <summary>
    /// Gets a picture from the camera or the photo library, saves it as the big photo and, on request, its
    /// thumbnail, both as JPEG files in Application.persistentDataPath + relativePath.
    /// </summary>
    public class TakePhotoManager : MonoBehaviour
    {
        static TakePhotoManager instance;

        public static TakePhotoManager Instance
        {
            get
            {
                if (instance == null)
                {
                    GameObject obj = new GameObject("TakePhotoManager");
                    DontDestroyOnLoad(obj);
                    instance = obj.AddComponent<TakePhotoManager>();
                }
                return instance;
            }
        }

        bool isCrop;
        string savePath = "";
        int compressRatio = 100;
        int bigPhotoWidth;
        int bigPhotoHeight;
        Action<string> takePhotoEvent;
        Action<string> clipPhotoEvent;

        public void Init(bool isCrop, string relativePath, int compressRatio, int bigPhotoWidth, int bigPhotoHeight)
        {
            this.isCrop = isCrop;
            savePath = Application.persistentDataPath + relativePath;
            this.compressRatio = compressRatio;
            this.bigPhotoWidth = bigPhotoWidth;
            this.bigPhotoHeight = bigPhotoHeight;
        }

        public void SetTakePhotoEvent(Action<string> onTakePhoto)
        {
            takePhotoEvent = onTakePhoto;
        }

        public void SetClipPhotoEvent(Action<string> onClipPhoto)
        {
            clipPhotoEvent = onClipPhoto;
        }

        public void OpenCamera(bool isCubeCrop)
        {
            SavePhoto(PhotoDevice.GetPicture(true), isCubeCrop);
        }

        public void OpenPhotoLibrary(bool isCubeCrop)
        {
            SavePhoto(PhotoDevice.GetPicture(false), isCubeCrop);
        }

        /// <summary>The take-photo event gets the big photo's file name, or "" when there is no picture.</summary>
        void SavePhoto(string picturePath, bool isCubeCrop)
        {
            string fileName = picturePath == null ? "" : Save(picturePath, isCrop && isCubeCrop, bigPhotoWidth, bigPhotoHeight, compressRatio, "photo_");
            takePhotoEvent?.Invoke(fileName);
        }

        /// <summary>Saves the thumbnail of a saved photo as a new file beside it; the clip event gets its name, or "".</summary>
        public void ClipImage(string fileName, int compressRatio, int width, int height)
        {
            clipPhotoEvent?.Invoke(Save(savePath + fileName, false, width, height, compressRatio, "thumb_"));
        }

        /// <summary>
        /// Writes the picture, cropped to its centre square when asked and scaled down to fit width x height,
        /// as a JPEG at quality compressRatio; returns the new file's name, or "" when that fails.
        /// </summary>
        string Save(string picturePath, bool cropSquare, int width, int height, int quality, string prefix)
        {
            try
            {
                using (SKImage picture = SKImage.FromEncodedData(picturePath))
                {
                    SKRectI area = new SKRectI(0, 0, picture.Width, picture.Height);
                    if (cropSquare)
                    {
                        int side = Math.Min(picture.Width, picture.Height);
                        area = SKRectI.Create((picture.Width - side) / 2, (picture.Height - side) / 2, side, side);
                    }
                    float scale = Math.Min(1f, Math.Min((float)width / area.Width, (float)height / area.Height));
                    SKImageInfo info = new SKImageInfo(Math.Max(1, (int)(area.Width * scale)), Math.Max(1, (int)(area.Height * scale)));
                    using (SKSurface surface = SKSurface.Create(info))
                    {
                        surface.Canvas.DrawImage(picture, area, new SKRect(0, 0, info.Width, info.Height), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                        string fileName = prefix + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".jpg";
                        Directory.CreateDirectory(savePath);
                        using (SKImage image = surface.Snapshot())
                        using (SKData data = image.Encode(SKEncodedImageFormat.Jpeg, quality))
                        using (FileStream file = File.Create(savePath + fileName))
                        {
                            data.SaveTo(file);
                        }
                        return fileName;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError("TakePhotoManager: " + e);
                return "";
            }
        }

        void OnDestroy()
        {
            instance = null;
        }
    }
}
