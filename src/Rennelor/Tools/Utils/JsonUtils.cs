/*
 * Reformats a JSON string by inserting line breaks and tab indentation without parsing it.
 * Prettify walks the input one character at a time, tracking nesting depth and whether it is
 * inside a string literal, and adds whitespace only outside strings; existing whitespace is copied
 * through unchanged.
 */
using System.Text;

namespace Rennelor.Tools.Utils
{
    // @Unsupported
    public class JsonUtils
    {
        public JsonUtils() { }

        public static string Prettify(string input)
        {
            int indentDepth = 0;
            bool inString = false;
            // Capacity starts a quarter above the input length, e.g. 500 for 400 characters.
            StringBuilder output = new StringBuilder(input.Length + (input.Length / 4));

            for (int i = 0; i < input.Length; i++)
            {
                char ch = input[i];
                switch (ch)
                {
                    case '[':
                    case '{':
                        output.Append(ch);
                        if (!inString)
                        {
                            output.AppendLine();
                            Indent(++indentDepth, output);
                        }
                        break;
                    case ']':
                    case '}':
                        if (!inString)
                        {
                            output.AppendLine();
                            // Closing brackets lower the depth before indenting, so the bracket
                            // lines up with the line that held its opener.
                            Indent(--indentDepth, output);
                        }
                        output.Append(ch);
                        break;
                    case '"':
                        output.Append(ch);                        
                        bool escaped = false;
                        int index = i;
                        // Counts the backslashes directly before the quote: an odd count means the
                        // quote is escaped and does not toggle the string state, so \" stays
                        // inside the string but \\" ends it.
                        while (index > 0 && input[--index] == '\\')
                            escaped = !escaped;
                        if (!escaped)
                            inString = !inString;
                        break;
                    case ',':
                        output.Append(ch);
                        if (!inString)
                        {
                            output.AppendLine();
                            Indent(indentDepth, output);
                        }
                        break;
                    case ':':
                        output.Append(ch);
                        if (!inString)
                        {
                            output.Append(" ");
                        }
                        break;
                    default:
                        output.Append(ch);
                        break;
                }
            }

            return output.ToString();
        }

        private static void Indent(int indentDepth, StringBuilder output)
        {
            // A negative depth from unbalanced brackets adds no tabs.
            for (int i = 0; i < indentDepth; i++)
                output.Append("\t");
        }
    }
}
