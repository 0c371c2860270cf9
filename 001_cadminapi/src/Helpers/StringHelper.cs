/*
 * Turns free text into a URL slug. RemoveAccent strips diacritics first. GenerateSlug then
 * lowercases the text, drops every other symbol, collapses whitespace, cuts the text at 45
 * characters and joins the words with hyphens.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using melvatra.Common.Models;

namespace cadmin_api.Helpers
{
    /// <summary>
    /// Helper permettant de réaliser des actions sur des string
    /// </summary>
    public static class StringHelper
    {
        /// <summary>
        /// Permet de générer une chaine de 45 caractères maximum à partir d'une phrase
        /// </summary>
        /// <param name="phrase"></param>
        /// <returns></returns>
        public static string GenerateSlug(this string phrase)
        {
            // A null phrase throws inside RemoveAccent. Example: "Élan  Vital!" becomes "elan
            // vital!", then "elan  vital", then "elan vital", and finally "elan-vital".
            string str = RemoveAccent(phrase).ToLower();

            // invalid chars           
            str = Regex.Replace(str, @"[^a-z0-9\s-]", "");
            // convert multiple spaces into one space   
            str = Regex.Replace(str, @"\s+", " ").Trim();
            // cut and trim it   
            str = str.Substring(0, str.Length <= 45 ? str.Length : 45).Trim();
            // hyphens   
            str = Regex.Replace(str, @"\s", "-");

            return str;
        }

        /// <summary>
        /// Permet de remplacer les accents d'une chaine par une chaine normalisée
        /// </summary>
        /// <param name="txt"></param>
        /// <returns></returns>
        public static string RemoveAccent(string txt)
        {
            var withoutMarks = new StringBuilder();
            // FormD splits an accented letter into its base letter plus a combining mark. Skipping
            // NonSpacingMark keeps only the base letter, so "é" becomes "e".
            foreach (char c in txt.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    withoutMarks.Append(c);
            }

            // The round trip through ASCII replaces any remaining non-ASCII character, such as "ß"
            // or "œ", with '?'. GenerateSlug's character filter then removes it.
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(withoutMarks.ToString());
            return System.Text.Encoding.ASCII.GetString(bytes);
        }

    }
}
