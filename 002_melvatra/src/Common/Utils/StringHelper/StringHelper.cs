/*
 * Turns a phrase into a lowercase URL slug of at most 45 characters made of a-z, digits and
 * hyphens.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace melvatra.Common.Utils.StringHelper
{
    public class StringHelper : IStringHelper
    {
        // .NET knows the "Cyrillic" code page used below only once the code-page provider is in.
        static StringHelper()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        string IStringHelper.GenerateSlug(string phrase)
        {
            // Example: 'Hello   World 42!' is reduced to 'hello world 42' by the filters and cut,
            // then becomes 'hello-world-42'.
            string str = this.RemoveAccent(phrase).ToLower();
            // invalid chars           
            str = Regex.Replace(str, @"[^a-z0-9\s-]", "");
            // convert multiple spaces into one space   
            str = Regex.Replace(str, @"\s+", " ").Trim();
            // cut and trim 
            str = str.Substring(0, str.Length <= 45 ? str.Length : 45).Trim();
            // Runs after the cut and trim, so a space at the cut point never turns into a trailing
            // hyphen. Existing hyphens are kept, so 'a - b' becomes 'a---b'.
            str = Regex.Replace(str, @"\s", "-"); // hyphens   
            return str;
        }

        private string RemoveAccent(string txt)
        {
            // The ASCII decoder turns any byte it cannot map into '?', which the invalid-character
            // filter in GenerateSlug then drops.
            byte[] bytes = System.Text.Encoding.GetEncoding("Cyrillic").GetBytes(txt);
            return Encoding.ASCII.GetString(bytes);
        }
    }
}
