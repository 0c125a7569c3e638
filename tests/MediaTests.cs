/*
 * Drives GameMoments through uploads to and deletes from a COS endpoint on the test server, photos
 * taken from a picture file and speech taken from a WAV file, with a PrintingLua that records the
 * callbacks. The camera and the microphone are files that the tests name in the MOMENTS_PHOTO and
 * MSPEECH_MICROPHONE environment variables, and clearing these shows what a job does without a
 * device. Each test waits over frames for the callbacks it expects, then checks their values and
 * the files written.
 */
using System;
using System.IO;
using System.Linq;
using SkiaSharp;
using UnityEngine;
using Xunit;

/// <summary>The UGC, photo and speech jobs, each through Moments as the example makes it.</summary>
public class MediaTests
{
    readonly PrintingLua lua = new PrintingLua();
    readonly GameMoments moments;

    public MediaTests()
    {
        moments = new GameMoments(lua);
        _ = Server.Url; // starts the server, the COS endpoint's setting pointing at it
        // Every test starts with COS set to the test server's own credentials, so the server
        // accepts its signed requests; the delete test later repeats this with a wrong key.
        moments.InitCos("1250000000", "bucket", Server.SecretId, Server.SecretKey, "ap-guangzhou", false);
    }

    [Fact]
    public void FileUploadPutsTheFileInCosAndReportsProgressAndItsUrl()
    {
        string folder = Temp.Folder("upload");
        // 4 << 20 = 4,194,304 bytes, a large file so that progress is reported, and a 10-byte one.
        string first = Temp.File(folder, "first.bin", 4 << 20);
        string second = Temp.File(folder, "second.bin", 10);
        // With the UGC folder "ugc", each file is stored under ugc/ plus its own name.
        moments.SetUGCDir("ugc");
        moments.FileUpload(first, 600, 61, 62);
        Frames.Until(() => lua.To(61).Count == 1);
        // A finish callback gives the code "0", the local path and the object's URL on the server.
        Assert.Equal(new object[] { "0", first, Server.Url + "/ugc/first.bin" }, lua.To(61)[0]);
        Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(Server.Folder + "ugc/first.bin"));
        double[] progress = lua.To(62).Select(v => (double)v[0]).ToArray();
        Assert.NotEmpty(progress);
        // Sorting the distinct values gives the list back unchanged, so progress strictly rises
        // and never repeats.
        Assert.Equal(progress.Distinct().OrderBy(p => p), progress);

        // The fake image path replaces the server address in the reported URL and keeps the ugc/
        // key.
        moments.SetCosFakeImageRemotePath("https://img.example/");
        moments.FileUpload(second, 600, 63, 64);
        moments.FileUpload(folder + "missing.bin", 600, 65, 66);
        Frames.Until(() => lua.To(63).Count + lua.To(65).Count == 2);
        Assert.Equal(new object[] { "0", second, "https://img.example/ugc/second.bin" }, lua.To(63)[0]);
        // A missing file also reports on its finish id, with a code other than "0", and stores
        // nothing.
        Assert.NotEqual("0", lua.To(65)[0][0]);
        Assert.False(File.Exists(Server.Folder + "ugc/missing.bin"));
    }

    [Fact]
    public void DeleteUgcFileRemovesTheObjectOrPassesOnCosRefusal()
    {
        Directory.CreateDirectory(Server.Folder + "ugc");
        Temp.File(Server.Folder, "ugc/gone.bin", 5);
        Temp.File(Server.Folder, "ugc/kept.bin", 5);
        Temp.File(Server.Folder, "ugc/also.bin", 5);
        moments.SetUGCDir("ugc");
        // Both deletes share id 71, so the test waits for two calls and picks out one of them by
        // its content.
        moments.DeleteUgcFile("gone.bin", 600, 71);
        moments.DeleteUgcFile("also.bin", 600, 71);
        Frames.Until(() => lua.To(71).Count == 2);
        // Success gives "0", "OK" and the object's key with the UGC folder in front.
        Assert.Contains(new object[] { "0", "OK", "ugc/gone.bin" }, lua.To(71));
        Assert.False(File.Exists(Server.Folder + "ugc/gone.bin"));
        Assert.False(File.Exists(Server.Folder + "ugc/also.bin"));

        // With an empty UGC folder the name passed is the whole key, ugc/kept.bin.
        moments.SetUGCDir("");
        // A wrong secret key makes the server refuse the signature: the code 403 and its message
        // reach id 72 with the key, and the object stays.
        moments.InitCos("1250000000", "bucket", Server.SecretId, "wrongKey", "ap-guangzhou", false);
        moments.DeleteUgcFile("ugc/kept.bin", 600, 72);
        Frames.Until(() => lua.To(72).Count == 1);
        Assert.Equal("403", lua.To(72)[0][0]);
        Assert.Contains("signature", (string)lua.To(72)[0][1]);
        Assert.Equal("ugc/kept.bin", lua.To(72)[0][2]);
        Assert.True(File.Exists(Server.Folder + "ugc/kept.bin"));
    }

    [Fact]
    public void TakingAPhotoSavesItAndItsThumbnailWithinTheSizesAsked()
    {
        string picture = Temp.Folder("device") + "picture.png";
        using (SKBitmap bitmap = new SKBitmap(400, 200))
        using (FileStream file = File.Create(picture))
        {
            // A 400 × 200 PNG, twice as wide as it is high; MOMENTS_PHOTO names it for the photo
            // jobs.
            bitmap.Encode(SKEncodedImageFormat.Png, 100).SaveTo(file);
        }
        Environment.SetEnvironmentVariable("MOMENTS_PHOTO", picture);
        // A 100 × 100 picture and a 40 × 40 thumbnail are asked for, under /photos/ in
        // persistentDataPath, which the Application stub places under UNITY_DATA_PATH or the temp
        // folder.
        moments.SetTakeInfo(true, "/photos/", 80, 100, 100, 40, 40);
        moments.SetTakePhotoCallBackFuncID(81);
        // The camera is opened with true and the library with false, each giving one callback on
        // id 81.
        moments.OpenCamera(true);
        moments.OpenPhotoLibrary(false);
        Frames.Until(() => lua.To(81).Count == 2);
        AssertPhoto(lua.To(81)[0], 100, 100, 40, 40);
        // With false the 2:1 shape is kept: 400 × 200 shrunk to fit 100 × 100 gives 100 × 50, and
        // shrunk to fit 40 × 40 gives 40 × 20; with true both sizes come out square.
        AssertPhoto(lua.To(81)[1], 100, 50, 40, 20);

        Environment.SetEnvironmentVariable("MOMENTS_PHOTO", null);
        int files = Directory.GetFiles(Application.persistentDataPath + "/photos/").Length;
        // With no picture named, opening the camera brings no third callback and writes no file.
        moments.OpenCamera(true);
        Program.RunFrames(0.2);
        Assert.Equal(2, lua.To(81).Count);
        Assert.Equal(files, Directory.GetFiles(Application.persistentDataPath + "/photos/").Length);
    }

    static void AssertPhoto(object[] values, int bigWidth, int bigHeight, int smallWidth, int smallHeight)
    {
        // The texture carries the thumbnail's size, and since the stub's Texture2D holds only
        // width and height, the size is all that can be checked.
        Texture2D texture = (Texture2D)values[0];
        Assert.Equal(new[] { smallWidth, smallHeight }, new[] { texture.width, texture.height });
        // values[1] is the big file and values[2] the thumbnail, each checked against the size in
        // its image header.
        foreach (var (path, width, height) in new[] { ((string)values[1], bigWidth, bigHeight), ((string)values[2], smallWidth, smallHeight) })
        {
            using (SKCodec codec = SKCodec.Create(path))
            {
                Assert.Equal(new[] { width, height }, new[] { codec.Info.Width, codec.Info.Height });
            }
        }
    }

    [Fact]
    public void SpeakingRecordsRecognisesSavesAndPlaysTheVoice()
    {
        string wav = Temp.Folder("microphone") + "voice.wav";
        using (BinaryWriter writer = new BinaryWriter(File.Create(wav)))
        {
            // 8000 16-bit samples of a sine with amplitude 8000, which the valid-voice check below
            // expects to pass.
            short[] samples = Enumerable.Range(0, 8000).Select(i => (short)(8000 * Math.Sin(i * 0.3))).ToArray();
            // The WAV header describes one channel at 8000 samples a second and 2 bytes a sample,
            // so the data takes 16000 bytes and the RIFF chunk 36 + 16000; int values are written
            // as 4 bytes and shorts as 2.
            foreach (object value in new object[] { 0x46464952, 36 + 16000, 0x45564157, 0x20746d66, 16, (short)1, (short)1, 8000, 16000, (short)2, (short)16, 0x61746164, 16000 })
            {
                if (value is int i) writer.Write(i); else writer.Write((short)value);
            }
            samples.ToList().ForEach(writer.Write);
        }
        // A .txt file beside the WAV, with the same name, holds the text that recognition is
        // expected to return.
        File.WriteAllText(Path.ChangeExtension(wav, ".txt"), "hello moments");
        Environment.SetEnvironmentVariable("MSPEECH_MICROPHONE", wav);
        moments.InitSpeechEngine("appId", "appKey");
        moments.SetSpeechRelatedCallBackFuncID(91);
        moments.StartSpeaking();
        // Recording runs through 0.3 seconds of frames before StopSpeaking.
        Program.RunFrames(0.3);
        moments.StopSpeaking();
        Frames.Until(() => lua.To(91).Any(v => Equals(v[0], "DoTaskOver")));
        // The first five events come in this order; start and record-end are compared by name
        // alone, and the others with their second value as well.
        Assert.Equal(new[] { "DoTaskStart", "OnPermissionDetected:True", "DoRecordEnd", "OnReceiveValidVoice:True", "OnReceiveSpeechText:hello moments" },
            lua.To(91).Take(5).Select(v => v[0] is "DoTaskStart" or "DoRecordEnd" ? v[0] : v[0] + ":" + v[1]));
        // The sixth call carries the saved record's path, and the file must begin with the RIFF
        // tag.
        string record = (string)lua.To(91)[5][1];
        Assert.Equal("RIFF", new string(File.ReadAllBytes(record).Take(4).Select(b => (char)b).ToArray()));

        moments.Play(-1);
        // These three bytes are no audio, so the seventh call is OnAudioDecodeError; the test also
        // waits for OnPlayRecordOver.
        moments.PlayAudio(new byte[] { 1, 2, 3 });
        Frames.Until(() => lua.To(91).Any(v => Equals(v[0], "OnPlayRecordOver")));
        Assert.Equal("OnAudioDecodeError", lua.To(91)[6][0]);

        moments.StartSpeaking();
        moments.Cancel();
        Frames.Until(() => lua.To(91).Any(v => Equals(v[0], "DoTaskCancel")));
        // A cancelled recording adds no file, so the folder still holds only the first record.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(record)));

        moments.RemoveAllRecord();
        // RemoveAllRecord empties the folder at once.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(record)));

        Environment.SetEnvironmentVariable("MSPEECH_MICROPHONE", null);
        moments.StartSpeaking();
        // With no microphone file named, starting ends in a call whose third value is false.
        Frames.Until(() => lua.Calls.Count > 0 && Equals(lua.Calls.Last()[2], false));
    }
}
