// Part of our stand-in for iText 7.2 (iText.IO.Source), which is not available here: our own code, written from its callers.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace iText.IO.Source
{
    /// <summary>Splits PDF syntax into tokens; "n g R" and "n g obj" come back as single Ref and Obj tokens.</summary>
    public class PdfTokenizer
    {
        public enum TokenType
        {
            Number,
            String,
            Name,
            StartArray,
            EndArray,
            StartDic,
            EndDic,
            Ref,
            Obj,
            Other,
            EndOfFile,
        }

        private readonly RandomAccessFileOrArray file;
        private readonly MemoryStream value = new MemoryStream();
        private TokenType type;
        private bool hexString;
        private int objNr;
        private int genNr;

        public PdfTokenizer(RandomAccessFileOrArray file)
        {
            this.file = file;
        }

        /// <summary>
        /// The tokenizer's own file comes back, so seeking or reading through it moves this
        /// tokenizer's position too; in iText this method gives a separate view of the same source,
        /// which can be read without disturbing the tokenizer.
        /// </summary>
        public RandomAccessFileOrArray GetSafeFile() => file;

        public void Seek(long pos)
        {
            file.Seek(pos);
        }

        public long GetPosition() => file.GetPosition();

        public long Length() => file.Length();

        public int Read() => file.Read();

        public TokenType GetTokenType() => type;

        /// <summary>The token's bytes: a string's decoded content, a name without its slash, or the keyword or number text.</summary>
        public byte[] GetByteContent() => value.ToArray();

        public string GetStringValue() => Encoding.Latin1.GetString(value.GetBuffer(), 0, (int)value.Length);

        public bool IsHexString() => hexString;

        public int GetIntValue() => (int)double.Parse(GetStringValue(), NumberStyles.Float, CultureInfo.InvariantCulture);

        public int GetObjNr() => objNr;

        public int GetGenNr() => genNr;

        public bool TokenValueEqualsTo(string text) => GetStringValue() == text;

        public static bool IsWhitespace(int c, bool isNullWhitespace)
        {
            return c == ' ' || c == '\n' || c == '\r' || c == '\t' || c == '\f' || (c == 0 && isNullWhitespace);
        }

        public static bool IsDelimiter(int c)
        {
            return c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' || c == '{' || c == '}' || c == '/' || c == '%';
        }

        /// <summary>Reads the next token (comments are skipped); false at the end of the source.</summary>
        public bool NextToken()
        {
            if (!ReadRawToken())
            {
                return false;
            }
            if (type != TokenType.Number || value.ToArray().AsSpan().IndexOfAny((byte)'.', (byte)'-', (byte)'+') >= 0)
            {
                return true;
            }
            // An integer may start "n g R" or "n g obj": look ahead, and step back when it does not.
            long afterFirst = file.GetPosition();
            byte[] first = value.ToArray();
            int number = GetIntValue();
            try
            {
                if (ReadRawToken() && type == TokenType.Number && GetStringValue().AsSpan().IndexOfAny('.', '-', '+') < 0)
                {
                    int generation = GetIntValue();
                    if (ReadRawToken() && type == TokenType.Other && (TokenValueEqualsTo("R") || TokenValueEqualsTo("obj")))
                    {
                        type = TokenValueEqualsTo("R") ? TokenType.Ref : TokenType.Obj;
                        objNr = number;
                        genNr = generation;
                        return true;
                    }
                }
            }
            catch (IOException)
            {
                // Whatever follows is read again as its own token.
            }
            file.Seek(afterFirst);
            value.SetLength(0);
            value.Write(first);
            type = TokenType.Number;
            return true;
        }

        private bool ReadRawToken()
        {
            value.SetLength(0);
            hexString = false;
            int c;
            while (true)
            {
                do
                {
                    c = file.Read();
                }
                while (c != -1 && IsWhitespace(c, true));
                if (c != '%')
                {
                    break;
                }
                while (c != -1 && c != '\n' && c != '\r')
                {
                    c = file.Read();
                }
            }
            switch (c)
            {
                case -1:
                    type = TokenType.EndOfFile;
                    return false;
                case '[':
                    type = TokenType.StartArray;
                    return true;
                case ']':
                    type = TokenType.EndArray;
                    return true;
                case '/':
                    type = TokenType.Name;
                    ReadName();
                    return true;
                case '>':
                    if (file.Read() != '>')
                    {
                        throw new IOException("'>' not expected at " + file.GetPosition());
                    }
                    type = TokenType.EndDic;
                    return true;
                case '<':
                    if (Peek() == '<')
                    {
                        file.Read();
                        type = TokenType.StartDic;
                        return true;
                    }
                    type = TokenType.String;
                    hexString = true;
                    ReadHexString();
                    return true;
                case '(':
                    type = TokenType.String;
                    ReadLiteralString();
                    return true;
            }
            bool numeric = c == '-' || c == '+' || c == '.' || (c >= '0' && c <= '9');
            value.WriteByte((byte)c);
            while (!IsWhitespace(Peek(), true) && !IsDelimiter(Peek()) && Peek() != -1)
            {
                c = file.Read();
                numeric &= c == '.' || (c >= '0' && c <= '9');
                value.WriteByte((byte)c);
            }
            type = numeric && value.Length > 0 && GetStringValue() != "-" && GetStringValue() != "." ? TokenType.Number : TokenType.Other;
            return true;
        }

        private int Peek()
        {
            long pos = file.GetPosition();
            int c = file.Read();
            file.Seek(pos);
            return c;
        }

        private void ReadName()
        {
            while (Peek() != -1 && !IsWhitespace(Peek(), true) && !IsDelimiter(Peek()))
            {
                int c = file.Read();
                if (c == '#')
                {
                    int high = HexValue(file.Read()), low = HexValue(file.Read());
                    c = high * 16 + low;
                }
                value.WriteByte((byte)c);
            }
        }

        private void ReadHexString()
        {
            int high = -1, c;
            while ((c = file.Read()) != '>')
            {
                if (c == -1)
                {
                    throw new IOException("Unterminated hex string.");
                }
                int digit = HexValue(c);
                if (digit < 0)
                {
                    continue;
                }
                if (high < 0)
                {
                    high = digit;
                }
                else
                {
                    value.WriteByte((byte)(high * 16 + digit));
                    high = -1;
                }
            }
            if (high >= 0)
            {
                value.WriteByte((byte)(high * 16));
            }
        }

        private void ReadLiteralString()
        {
            int depth = 1, c;
            while (true)
            {
                c = file.Read();
                if (c == -1)
                {
                    throw new IOException("Unterminated string.");
                }
                if (c == '(')
                {
                    depth++;
                }
                else if (c == ')' && --depth == 0)
                {
                    return;
                }
                else if (c == '\r')
                {
                    // An end of line in a string is read as \n.
                    if (Peek() == '\n')
                    {
                        file.Read();
                    }
                    c = '\n';
                }
                else if (c == '\\')
                {
                    c = ReadEscape();
                    if (c < 0)
                    {
                        continue;
                    }
                }
                value.WriteByte((byte)c);
            }
        }

        /// <summary>The char of an escape after a backslash, or -1 for a line continuation.</summary>
        private int ReadEscape()
        {
            int c = file.Read();
            switch (c)
            {
                case 'n': return '\n';
                case 'r': return '\r';
                case 't': return '\t';
                case 'b': return '\b';
                case 'f': return '\f';
                case '\r':
                    if (Peek() == '\n')
                    {
                        file.Read();
                    }
                    return -1;
                case '\n':
                    return -1;
            }
            if (c < '0' || c > '7')
            {
                return c;
            }
            int octal = c - '0';
            for (int i = 0; i < 2 && Peek() >= '0' && Peek() <= '7'; i++)
            {
                octal = octal * 8 + file.Read() - '0';
            }
            return octal & 0xff;
        }

        private static int HexValue(int c)
        {
            return c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
        }

        /// <summary>
        /// Reads one line into buffer: leading whitespace (and NUL when isNullWhitespace) is skipped, runs of
        /// spaces and tabs become one, filling stops at the buffer's capacity and the rest of the line is
        /// consumed. False only at the end of the source with nothing read.
        /// </summary>
        public bool ReadLineSegment(ByteBuffer buffer, bool isNullWhitespace)
        {
            int c;
            do
            {
                c = file.Read();
            }
            while (c != -1 && IsWhitespace(c, isNullWhitespace));
            bool lastWasSpace = false;
            while (c != -1 && c != '\n' && c != '\r')
            {
                bool space = c == ' ' || c == '\t' || c == '\f';
                if (buffer.Size() < buffer.Capacity() && !(space && lastWasSpace))
                {
                    buffer.Append((byte)c);
                }
                lastWasSpace = space;
                c = file.Read();
            }
            if (c == '\r' && Peek() == '\n')
            {
                file.Read();
            }
            return c != -1 || buffer.Size() > 0;
        }

        /// <summary>{objNr, genNr} when the tokenizer's source starts with "n g obj", else null; never throws.</summary>
        public static int[] CheckObjectStart(PdfTokenizer lineTokenizer)
        {
            try
            {
                lineTokenizer.Seek(0);
                if (lineTokenizer.NextToken() && lineTokenizer.GetTokenType() == TokenType.Obj)
                {
                    return new int[] { lineTokenizer.GetObjNr(), lineTokenizer.GetGenNr() };
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
