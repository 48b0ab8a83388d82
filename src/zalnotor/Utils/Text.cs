/*
 * String parsing and escaping helpers. GetParam and its int and uint variants extract the nth
 * field of a delimited string by repeated IndexOf from the start, returning empty or 0 instead of
 * throwing. GetParamCount and GetParams build on them to split a whole string. The remaining
 * methods percent-escape long strings, parse query strings into a dictionary and escape text for
 * JavaScript string literals.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace zalnotor.Utils
{
    internal static class Text
    {
        /// <summary>
        /// n is zero-based and the field is trimmed. For "a;b;c" with n 1 and ";", p0 starts at -1,
        /// the loop finds the first separator at 1, and the next one is at 3, so the result is "b".
        /// n 0 skips the loop and takes the text up to the first separator. Asking past the last
        /// field returns empty.
        /// </summary>
        internal static string GetParam(string cadena, int n, string separador)
        {
            string res = string.Empty;

            if (string.IsNullOrEmpty(cadena))
                return res;

            try
            {
                // Starting one separator length before 0 lets both the first search and the
                // substring start at index 0.
                int p0 = -separador.Length;
                if (n > 0)
                {
                    for (int k = 0; k < n; k++)
                    {
                        p0 = cadena.IndexOf(separador, p0 + separador.Length);
                        if (p0 == -1)
                        {
                            return res;
                        }
                    }
                }

                // A separator at the very end leaves an empty last field, so "a;b;" with n 2
                // returns empty.
                if (p0 < cadena.Length - separador.Length) //no is en final
                {
                    int p1 = cadena.IndexOf(separador, p0 + separador.Length);
                    if (p1 == -1)
                        p1 = cadena.Length;

                    res = cadena.Substring(p0 + separador.Length, p1 - p0 - separador.Length).Trim();
                }
            }
            catch
            {
            }
            return res;
        }

        /// <summary>
        /// Looks up the field as GetParam does, then applies int.Parse. A missing field or
        /// unparsable text gives 0, so a real 0 cannot be told apart from a failure.
        /// </summary>
        internal static int GetIntParam(string cadena, int n, string separador)
        {
            int val = 0;

            if (string.IsNullOrEmpty(cadena))
                return val;

            try
            {
                int p0 = -separador.Length;
                if (n > 0)
                {
                    for (int k = 0; k < n; k++)
                    {
                        p0 = cadena.IndexOf(separador, p0 + separador.Length);
                        if (p0 == -1)
                        {
                            return val;
                        }
                    }
                }

                if (p0 < cadena.Length - separador.Length) //no is en final
                {
                    int p1 = cadena.IndexOf(separador, p0 + separador.Length);
                    if (p1 == -1)
                        p1 = cadena.Length;

                    string ini = cadena.Substring(p0 + separador.Length, p1 - p0 - separador.Length).Trim();
                    val = int.Parse(ini);
                }
            }
            catch
            {
            }
            return val;
        }

        /// <summary>
        /// Works like GetIntParam but uses uint.Parse, so negative text fails to parse and gives 0.
        /// </summary>
        internal static uint GetUIntParam(string cadena, int n, string separador)
        {
            uint val = 0;

            if (string.IsNullOrEmpty(cadena))
                return val;

            try
            {
                int p0 = -separador.Length;
                if (n > 0)
                {
                    for (int k = 0; k < n; k++)
                    {
                        p0 = cadena.IndexOf(separador, p0 + separador.Length);
                        if (p0 == -1)
                        {
                            return val;
                        }
                    }
                }

                if (p0 < cadena.Length - separador.Length) //no is en final
                {
                    int p1 = cadena.IndexOf(separador, p0 + separador.Length);
                    if (p1 == -1)
                        p1 = cadena.Length;

                    string ini = cadena.Substring(p0 + separador.Length, p1 - p0 - separador.Length).Trim();
                    val = uint.Parse(ini);
                }
            }
            catch
            {
            }
            return val;
        }

        /// <summary>
        /// Counts separators plus one. "a;b;" gives 3, text with no separator gives 1, and null or
        /// empty gives 0.
        /// </summary>
        internal static int GetParamCount(string cadena, string separador)
        {
            if (string.IsNullOrEmpty(cadena))
                return 0;

            int count = 1;
            int p0 = -separador.Length;
            try
            {
                do
                {
                    p0 = cadena.IndexOf(separador, p0 + separador.Length);
                    if (p0 != -1)
                    {
                        count++;
                    }
                } while (p0 != -1);
            }
            catch
            {
            }

            return count;
        }

        /// <summary>
        /// Each GetParam call rescans from the start, so the time grows with the square of the
        /// field count. A trailing separator adds an empty last item.
        /// </summary>
        internal static List<string> GetParams(string cadena, string separador)
        {
            int n = GetParamCount(cadena, separador);
            List<string> lstRes = new List<string>();

            for (int x = 0; x < n; x++)
            {
                lstRes.Add(GetParam(cadena, x, separador));
            }

            return lstRes;
        }

        /// <summary>
        /// Escapes the text in pieces of about 2000 characters and joins the results.
        /// </summary>
        internal static string UriEscapeLongDataString(string data)
        {
            if (string.IsNullOrEmpty(data))
                return string.Empty;

            int iPasoUri = 2000;

            StringBuilder retVal = new StringBuilder();

            int iEndVal = data.Length / iPasoUri;
            int iIni = 0;

            for (int i = 0; i <= iEndVal; i++)
            {
                // iLen runs up to the next multiple of 2000 from iIni, so a piece shortened to
                // keep a surrogate pair together is made up by the next piece. For 4500 chars the
                // pieces are 0-1999, 2000-3999, then the rest from 4000. If char 1999 were a high
                // surrogate, the first two pieces would be 0-1998 and 1999-3999.
                int iLen = iPasoUri * (i + 1) - iIni;
                if (i < iEndVal && char.IsHighSurrogate(data[iIni + iLen - 1]))
                    iLen--; //no partir un par suplente
                if (i < iEndVal)
                    retVal.Append(Uri.EscapeDataString(data.Substring(iIni, iLen)));
                else
                    retVal.Append(Uri.EscapeDataString(data.Substring(iIni)));
                iIni += iLen;
            }
            return retVal.ToString();
        }

        /// <summary>
        /// Pairs without '=' are skipped, and only the first '=' splits, so a value may contain
        /// '='. '+' becomes a space, the literal value "null" becomes empty, and a repeated key
        /// keeps its last value. A pair that fails to unescape is logged and skipped.
        /// </summary>
        internal static Dictionary<string, string> ParseQueryString(string query)
        {
            Dictionary<string, string> keyvalues = new Dictionary<string, string>();

            if (string.IsNullOrEmpty(query))
                return keyvalues;

            //Ignore the "?" query string character
            if (query.StartsWith("?"))
            {
                query = query.Substring(1);
            }

            var pairs = query.Split('&');

            foreach (var pair in pairs)
            {
                var keyvalue = pair.Split(new char[] { '=' }, 2);

                if (keyvalue.Length > 1)
                    try
                    {
                        string key = Uri.UnescapeDataString(keyvalue[0].Replace("+", "%20"));
                        string value = Uri.UnescapeDataString(keyvalue[1].Replace("+", "%20"));

                        if (value == null || value.Equals("null"))
                        {
                            value = string.Empty;
                        }

                        if (keyvalues.ContainsKey(key))
                        {
                            keyvalues[key] = value;
                        }
                        else
                        {
                            keyvalues.Add(key, value);
                        }

                    }
                    catch (Exception e)
                    {
                        Logging.LogEvent.Log.Error("ParseQueryString error: " + e.Message, null);
                    }
            }

            return keyvalues;
        }

        /// <summary>
        /// Backslashes are doubled first so the backslashes added by later replacements are not
        /// doubled again. CR is removed, and LF, tab and both kinds of quote are escaped.
        /// </summary>
        internal static string jsStringEncode(string txt)
        {
            if (string.IsNullOrEmpty(txt))
                return string.Empty;

            return txt
                    .Replace("\\", "\\\\") //FIRST
                    .Replace("'", "\\'")
                    .Replace("\"", "\\\"")
                    .Replace("\r", string.Empty)
                    .Replace("\n", "\\n")
                    .Replace("\t", "\\t");

        }

        /// <summary>
        /// A first pass returns the input unchanged, quoted if asked, when nothing needs escaping.
        /// Otherwise backspace, tab, newline, form feed, carriage return, double quote and
        /// backslash get short escapes. Empty input gives an empty string, or "" when quotes are
        /// requested.
        /// </summary>
        internal static string JavaScriptStringEncode(string value, bool addDoubleQuotes = false)
        {
            if (string.IsNullOrEmpty(value))
            {
                return addDoubleQuotes ? @"""""" : string.Empty;
            }

            int len = value.Length;
            bool needsEncoding = false;

            //buscar si hay algún valor no explicito
            for (int j = 0; j < len; j++)
            {
                char c = value[j];
                if ((c >= '\0' && c <= '\u001f')
                        ||
                    (c == '\"' || c == '\'' || c == '<' || c == '>' || c == '\\'))
                {
                    needsEncoding = true;
                    break;
                }
            }

            if (!needsEncoding)
            {
                return (addDoubleQuotes ? "\"" + value + "\"" : value);
            }

            StringBuilder sb = new StringBuilder();

            if (addDoubleQuotes)
            {
                sb.Append('"');
            }

            for (int i = 0; i < len; i++)
            {
                char c = value[i];

                if (((c >= '\0' && c <= '\u0007') || c == '\u000b' || (c >= '\u000e' && c <= '\u001f') || c == '\'' || c == '<' || c == '>'))
                {
                    sb.AppendFormat(@"\u{0:x4}", (int)c);
                }
                else
                {
                    switch (c)
                    {
                        case '\b':
                            sb.Append(@"\b");
                            break;

                        case '\t':
                            sb.Append(@"\t");
                            break;

                        case '\n':
                            sb.Append(@"\n");
                            break;

                        case '\f':
                            sb.Append(@"\f");
                            break;

                        case '\r':
                            sb.Append(@"\r");
                            break;

                        case '\"':
                            sb.Append(@"\""");
                            break;

                        case '\\':
                            sb.Append(@"\\");
                            break;
                        default:
                            sb.Append(c);
                            break;
                    }
                }
            }

            if (addDoubleQuotes)
            {
                sb.Append('"');
            }

            return sb.ToString();
        }

    } //class
} //namespace
