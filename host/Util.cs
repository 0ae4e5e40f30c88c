using System.Text;

namespace Syvivel.Management
{
    public static class Util
    {
        /// <summary>The base64url form (without padding) of the UTF-8 text.</summary>
        public static string ToUrlSafeBase64String(string text) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
