using System;
using System.IO;
using System.Security.Cryptography;

namespace Alsaren.Modules.IO.Remote.Maintaince.Script
{
    internal class AlsarenCryptor
    {
        private readonly byte[] _key;
        private readonly byte[] _seeds;
        public AlsarenCryptor()
        {
            _key = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
            _seeds = new byte[] { 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18 };
        }

        public Stream Decrypt(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            DESCryptoServiceProvider? service = null;
            ICryptoTransform? transform = null;
            try
            {
                service = new DESCryptoServiceProvider();
                transform = service.CreateDecryptor(_key, _seeds);
                return new CryptoStream(stream, transform, CryptoStreamMode.Read);
            }
            catch (Exception ex)
            {
                service?.Dispose();
                transform?.Dispose();
                throw new IOException(string.Format("Failed to Decrypt  ex:{0}", ex.Message));
            }
        }

        public Stream Encrypt(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            Stream? result = null;
            try
            {
                result = new MemoryStream();
                using (var service = new DESCryptoServiceProvider())
                using (var transform = service.CreateEncryptor(_key, _seeds))
                using (var ms = new MemoryStream())
                using (var cs = new CryptoStream(ms, transform, CryptoStreamMode.Write))
                {
                    stream.CopyTo(cs);
                    cs.FlushFinalBlock();
                    ms.Position = 0;
                    ms.CopyTo(result);
                    result.Position = 0;
                    return result;
                }
            }
            catch (Exception ex)
            {
                result?.Dispose();
                result = null;
                throw new IOException(string.Format("Failed to Encrypt ex:{0}", ex.Message));
            }
        }
    }
}
