using System;

namespace Alsaren.Modules.IO.Remote.Examination
{
    /// <summary>
    /// 采集图片接口
    /// </summary>
    internal interface ICaptureImagesUtility : IDisposable
    {
        /// <summary>
        /// Raised for each captured image. The payload format matches what the player sends to its
        /// listeners.
        /// </summary>
        event EventHandler<CaptureData> CaptureDataReceived;
        /// <summary>
        /// 是否采集中
        /// </summary>
        bool IsCapturing { get; }

        /// <summary>
        /// 采集影像对象
        /// </summary>
        CaptureBitmaps CaptureImages { get; }

        /// <summary>
        /// 开始采集
        /// </summary>
        void Start();

        /// <summary>
        /// 停止播放
        /// </summary>
        void Stop();

        /// <summary>
        /// 帧率
        /// </summary>
        int GetFrameReceived();

        /// <summary>
        /// 更新配置
        /// </summary>
        /// <param name="param"></param>
        void UpdateSetting(params object[] param);

        /// <summary>
        /// 增加图片
        /// </summary>
        void AddImage();
    }
}
