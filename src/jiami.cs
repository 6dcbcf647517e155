using System;
using System.Text;

namespace EvtaTra
{
    /// <summary>
    /// 配置文件中加密项的解密
    /// </summary>
    public static class jiami
    {
        /// <summary>
        /// 两次 Base64 解码，得到 UTF-8 明文
        /// </summary>
        public static string doubleJiem(string str)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(Encoding.UTF8.GetString(Convert.FromBase64String(str))));
        }
    }
}
