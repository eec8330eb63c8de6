using LogManagerNameSpace;
using System;
using System.Linq;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using Windows.ApplicationModel;

namespace ModernAppService.Loopback
{
    /// <summary>
    /// Reverses data that was raised to the private exponent elsewhere, using only the public key.
    /// Each block is raw modular exponentiation with no padding scheme, followed by fixed byte
    /// trimming and reordering.
    /// </summary>
    class RSADecrypt
    {
        private static RSADecrypt _instance;
        public static RSADecrypt Instance
        {
            get
            {
                if(_instance == null)
                    _instance = new RSADecrypt();
                return _instance;
            }
        }

        public RSADecrypt() { }

        /// <summary>
        /// Holds only modulus and exponent, so ExportParameters(false) is all that can be read
        /// back.
        /// </summary>
        private string PublicKeyXML = "<RSAKeyValue><Modulus>m0jq4rKs6tAkuNmDHIZtJM/pyVW8kiZy4FTbhqf8h0O+ikh0Ox2CF+JnGNrIdoGHHpsHo3Ep1cAmPzlPCYpj8pAobuGKnBO8tjRDqS31tK0klDTVON8lkq0KTZJQxR0WWEk8+4MvLcjpzyOMmTSi5TiEYpJvqlKKzH8xFqexxWM=</Modulus> <Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Writes the result to the path DecryptComponents gives for this source. A missing source
        /// file does nothing.
        /// </summary>
        public void Decrypt(string SrcFilePath)
        {
            // Load the public key.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(PublicKeyXML);
            PublicKeyDecrypt(rsa, SrcFilePath);

        }

        /// <summary>
        /// Returns the decoded bytes. A missing source file yields an empty array.
        /// </summary>
        public byte[] GetDecryptData(string SrcFilePath)
        {
            // Load the public key.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(PublicKeyXML);
            return GetPublicKeyDecryptData(rsa, SrcFilePath);

        }

        private void PublicKeyDecrypt(RSACryptoServiceProvider rsa, string SrcFilePath)
        {
            // 암호화 된 원본파일 path
            FileStream fsSrc;
            if (File.Exists(SrcFilePath))
                fsSrc = File.Open(SrcFilePath, FileMode.Open, FileAccess.Read);
            else
                return;

            // 복호화된 임시파일
            string strDesFileName = DecryptComponents.Instance.GetDecryptClientPath(SrcFilePath);

            // The output is opened in Append mode, so an existing file is deleted first; otherwise
            // new output would be added to old.
            if (File.Exists(strDesFileName))
                File.Delete(strDesFileName);
            FileStream fs = new FileStream(strDesFileName, FileMode.Append);

            // 공개키를 구하기위한 rsa.
            RSAParameters _publicKey = rsa.ExportParameters(false);

            try
            {
                // 원본파일 끝까지 계속 Loop.
                while (fsSrc.Length > fsSrc.Position)
                {
                    // File layout: repeated records of a 4-byte length in machine byte order,
                    // followed by that many bytes of one block. The loop ends when the position
                    // reaches the file length.
                    int iEncByteArrLen = 0;
                    // 암호화 Block의 길이를 구하기 위해 파일의 맨 첫 4바이트에
                    byte[] bArrEncLen = new byte[4];
                    // 그 값은  Integer형의 4바이트 이므로 bArrEncLen의
                    fsSrc.Read(bArrEncLen, 0, 4);
                    // 배열 크기로 4바이트 읽고
                    iEncByteArrLen = BitConverter.ToInt32(bArrEncLen, 0);
                    // int 형태로 변환 한다.
                    // 읽어낸 암호화 Block의 길이 만큼 배열을 만들어서
                    byte[] bInput = new byte[iEncByteArrLen];
                    // 해당 배열에 Block의 내용을 전부 Read 한다.
                    fsSrc.Read(bInput, 0, iEncByteArrLen);
                    // 암호화 된 file 내용을 공개키로 복호화 하기 위해!
                    BigInteger biMessage = new BigInteger(bInput);
                    // Key bytes are big-endian, while new BigInteger(bInput) reads the block
                    // little-endian and signed.
                    BigInteger biOperationTarget = GetBig(_publicKey.Exponent);
                    BigInteger biOperationMod = GetBig(_publicKey.Modulus);
                    BigInteger bs = BigInteger.ModPow(biMessage, biOperationTarget, biOperationMod);
                    // 안드로이드 상에서 암호화 된 파일을 C# 으로 복호화 할 때
                    // useEncrypt = true 였을 때와
                    // useEncrypt = false 였을 때 버퍼의 쉬프팅에 문제가 있어
                    // false 값으로 인코딩 한 암호문(보안상 true 사용)을
                    // C# 상에서 RSAParameters로 복호화 할 때는, 
                    // 0 을 패딩으로 넣어 버퍼의 쉬프팅을 맞춰주는 조작이
                    // 필요하다. 로직상 의미는 없고 단지 복호화 할 때
                    // 버퍼에 쓰레기 값이 들어가 문제가 발생하는 것을 조작해주는
                    // 역할이다.
                    // (원인을 찾지 못해 이런 방식으로 조작하였음)
                    byte[] Original = bs.ToByteArray();
                    // ToByteArray is little-endian. Dropping its last byte removes the most
                    // significant one, RemovePadding removes the next 4, and the reverse writes
                    // big-endian. For example, a 20-byte result keeps bytes 0 to 14, and 15 bytes
                    // are written.
                    byte[] Unsigned = new byte[Original.Length - 1];
                    Array.Copy(Original, Unsigned, Unsigned.Length);
                    Unsigned = RemovePadding(Unsigned);
                    // 마찬가지로 안드로이드에서 useEncrypt=false 일 때
                    // 거꾸로 복호화 해주어야 하는 조작이 필요하다.
                    Array.Reverse(Unsigned);
                    // 복호화 된 버퍼를 파일에 Write.
                    fs.Write(Unsigned, 0, Unsigned.Length);
                }
            }
            finally
            {
                fsSrc.Close();
                fs.Close();
            }
            Log.WriteLine("Save client dll file : " + strDesFileName);
        }
       
        private byte[] GetPublicKeyDecryptData(RSACryptoServiceProvider rsa, string SrcFilePath)
        {
            MemoryStream ms = new MemoryStream();
            // 암호화 된 원본파일 path
            FileStream fsSrc;
            if (File.Exists(SrcFilePath))
                fsSrc = File.Open(SrcFilePath, FileMode.Open, FileAccess.Read);
            else
                return ms.GetBuffer();

            Log.WriteLine("RSADecrypt - GetPublicKeyDecryptData - File Size =  "+ fsSrc.Length);

            // 공개키를 구하기위한 rsa.
            RSAParameters _publicKey = rsa.ExportParameters(false);

            try
            {
                // 원본파일 끝까지 계속 Loop.
                while (fsSrc.Length > fsSrc.Position)
                {
                    // Same record layout and byte trimming as PublicKeyDecrypt, collected in
                    // memory instead of a file.
                    int iEncByteArrLen = 0;
                    // 암호화 Block의 길이를 구하기 위해 파일의 맨 첫 4바이트에
                    byte[] bArrEncLen = new byte[4];
                    // 그 값은  Integer형의 4바이트 이므로 bArrEncLen의
                    fsSrc.Read(bArrEncLen, 0, 4);
                    // 배열 크기로 4바이트 읽고
                    iEncByteArrLen = BitConverter.ToInt32(bArrEncLen, 0);
                    // int 형태로 변환 한다.
                    // 읽어낸 암호화 Block의 길이 만큼 배열을 만들어서
                    byte[] bInput = new byte[iEncByteArrLen];
                    // 해당 배열에 Block의 내용을 전부 Read 한다.
                    fsSrc.Read(bInput, 0, iEncByteArrLen);
                    // 암호화 된 file 내용을 공개키로 복호화 하기 위해!
                    BigInteger biMessage = new BigInteger(bInput);
                    BigInteger biOperationTarget = GetBig(_publicKey.Exponent);
                    BigInteger biOperationMod = GetBig(_publicKey.Modulus);
                    BigInteger bs = BigInteger.ModPow(biMessage, biOperationTarget, biOperationMod);
                    // 안드로이드 상에서 암호화 된 파일을 C# 으로 복호화 할 때
                    // useEncrypt = true 였을 때와
                    // useEncrypt = false 였을 때 버퍼의 쉬프팅에 문제가 있어
                    // false 값으로 인코딩 한 암호문(보안상 true 사용)을
                    // C# 상에서 RSAParameters로 복호화 할 때는, 
                    // 0 을 패딩으로 넣어 버퍼의 쉬프팅을 맞춰주는 조작이
                    // 필요하다. 로직상 의미는 없고 단지 복호화 할 때
                    // 버퍼에 쓰레기 값이 들어가 문제가 발생하는 것을 조작해주는
                    // 역할이다.
                    // (원인을 찾지 못해 이런 방식으로 조작하였음)
                    byte[] Original = bs.ToByteArray();
                    byte[] Unsigned = new byte[Original.Length - 1];
                    Array.Copy(Original, Unsigned, Unsigned.Length);
                    Unsigned = RemovePadding(Unsigned);
                    // 마찬가지로 안드로이드에서 useEncrypt=false 일 때
                    // 거꾸로 복호화 해주어야 하는 조작이 필요하다.
                    Array.Reverse(Unsigned);
                    // 복호화 된 버퍼를 메모리에 Write.
                    ms.Write(Unsigned, 0, Unsigned.Length);
                }
            }
            finally
            {
                fsSrc.Close();
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Turns big-endian unsigned key bytes into a positive BigInteger. The bytes are reversed
        /// to little-endian, and a zero byte is appended so a high top bit is not read as a sign:
        /// {0x80} alone would be -128, with the zero it is 128.
        /// </summary>
        private static BigInteger GetBig(byte[] data)
        {
            byte[] temp = (byte[])data.Clone();
            Array.Reverse(temp);
            byte[] unsigned = new byte[temp.Length + 1];
            Array.Copy(temp, unsigned, temp.Length);
            return new BigInteger(unsigned);
        }

        /// <summary>
        /// Drops the last 4 bytes. Inputs shorter than 4 bytes throw.
        /// </summary>
        private static byte[] RemovePadding(byte[] data)
        {
            byte[] body = new byte[data.Length - 4];
            Array.Copy(data, body, body.Length);
            return body;
        }

    }
}
