using System.Text;

public class MD5Helper
{
    public class MD5
    {
        /// <summary>
        /// MD5 of the UTF-8 bytes as lowercase hex.
        /// </summary>
        public static string GetMd5String(string input)
        {
            byte[] hash;
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
