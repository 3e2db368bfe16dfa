/*
 * Windows-side vCloud service that configures the terminal builder and prepares camera video for
 * push. BuildTerminal supplies credentials, server address, the Win32 SQLite platform, folders and
 * live-video pusher factories. SelectVideoResolution picks a camera mode, and NewFrameToVideoFrame
 * turns each captured bitmap into a raw 32bpp ARGB byte buffer.
 */
using AForge.Video;
using AForge.Video.DirectShow;
using SQLite.Net.Platform.Win32;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.Infrastructure;
using VCloudPush = Alsaren.vCloud.Push.Configuration;
using Alsaren.vCloud.Common.Terminal;
using Alsaren.vCloud.Common.Terminal.LiveVideos;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.Modules.IO.Remote.vCloud
{
    public class VCloudService_Win : VCloudService, IVCloudServiceWin
    {
        protected override void BuildTerminal(List<TerminalFeatureType> features, vCloudTerminalBuilder builder)
        {
            string accountStr = this.Account;
            string passwordStr = this.Password;

            // With no configured account, the dongle or processor id and its derived password are
            // used instead.
            if (string.IsNullOrEmpty(accountStr))
            {
                accountStr = _dongleOrProcessorId;
                passwordStr = this.GetPasswordForDongleId();
            }

            // This is based on Account itself, so the dongle fallback counts as not user-defined.
            var isUserDefined = !string.IsNullOrEmpty(this.Account);

            features.Add(TerminalFeatureType.Push);
            // If the logger file has no directory, the push log folder becomes an empty string.
            var tlogFolder = new AlsarenFileInfo(Logger.FileName).Directory;
            var liveVideoInfo = new LiveVideoInfo(CreatePusher, CreateRtmpPusher);

            builder.AddFeature(features)
                .UseServer($@"{Host}:{Port}")
                .SqlitePlatform(new SQLitePlatformWin32())
                .UseAccount(accountStr, passwordStr, LoginSource.SONOSAPIClient)
                .UseOrganization(OrganizationName)
                .UseTerminalMode(_terminalMode)
                .UseWorkingFolder(VCloudService.UploadFolder)
                .UsePushAppLogFolder(tlogFolder?.FullName ?? string.Empty)
                .UseIsUserDefined(isUserDefined)
                .UseLiveVideoInfo(liveVideoInfo);
        }

        public override VideoCapabilities SelectVideoResolution(VideoCaptureDevice videoSource)
        {
            // The largest area within 640x480 wins; from 320x240, 640x480 and 1280x720, 640x480 is
            // picked. If no mode fits, the result is null.
            return videoSource.VideoCapabilities
                .Where(c => c.FrameSize.Width <= 640 && c.FrameSize.Height <= 480)
                .OrderByDescending(c => c.FrameSize.Width * c.FrameSize.Height)
                .FirstOrDefault();
        }
        public override VCloudPush.VideoFrameData NewFrameToVideoFrame(NewFrameEventArgs eventArgs)
        {
            var img = eventArgs.Frame;
            var bitmapdata = img.LockBits(new Rectangle(0, 0, img.Width, img.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

            // Stride can include row padding; 640x480 at 4 bytes per pixel gives 2560 times 480,
            // or 1,228,800 bytes.
            var bmpBytesLength = bitmapdata.Stride * img.Height;
            var bmpBytes = new byte[bmpBytesLength];

            Marshal.Copy(bitmapdata.Scan0, bmpBytes, 0, bmpBytesLength);

            // Scan0 is only valid while locked, so the copy must happen before unlocking.
            img.UnlockBits(bitmapdata);

            return new VCloudPush.VideoFrameData(img.Width, img.Height, bmpBytes);
        }

    }
}
