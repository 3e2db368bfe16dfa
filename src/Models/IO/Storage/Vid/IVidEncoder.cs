using Alsaren.vCloud.Common.Vid2;
using Alsaren.vCloud.Common.Vid2.Codec;
using Alsaren.Infrastructure.Media;

namespace Alsaren.Models.IO.Storage.Vid
{
    /// <summary>
    /// 视频编码器
    /// </summary>
    public interface IVidEncoder
    {
        /// <summary>
        /// 编码
        /// </summary>
        /// <param name="encoder"></param>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        AlsarenImage Encode(AlsarenImageEncoder encoder, IBitmap bitmap);

        /// <summary>
        /// 编码
        /// </summary>
        /// <param name="encoder"></param>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        AlsarenImage Encode(AlsarenImageEncoder encoder, IBitmap bitmap, bool newBitmapWhenDefaultScale);
    }
}
