using System.IO;

namespace ModernAppService.Loopback
{
    class DecryptComponents
    {
        private static DecryptComponents _instance;
        public static DecryptComponents Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new DecryptComponents();
                return _instance;
            }
        }

        /// <summary>
        /// The decrypted client dll stands beside its .sec file, under the same name.
        /// </summary>
        public string GetDecryptClientPath(string SrcFilePath)
        {
            return Path.ChangeExtension(SrcFilePath, ".dll");
        }
    }
}
