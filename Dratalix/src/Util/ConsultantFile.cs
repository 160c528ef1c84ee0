/*
 * Splits an RTF file that holds several documents into separate documents by scanning its raw
 * bytes for the CP1251 marker m_StartOfDoc. Open reads the whole stream in overlapping 100000-byte
 * chunks and records each document's start offset in DocPos. It also keeps the bytes before the
 * first document, cut at m_EndOfHead, as the shared RTF header m_Head. GetDocument, GetSourceRtf
 * and GetDocumentSize need a successful Open first; they slice the bytes between consecutive
 * offsets, or up to the end, and prepend m_Head. When opened by file name, the stream is closed
 * after Open and reopened on demand by the getters.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Dratalix.Util
{
  /// <summary>
///  Файл Консультанта 
/// </summary>
public class ConsultantFile : IDisposable
{
    /// <summary>
    /// Set only by Open(string); when non-null the getters can reopen the file after the stream has
    /// been closed, and may close it again after reading.
    /// </summary>
    string m_FileName;
    /// <summary>
    /// Stream length captured in Open; GetDocumentSize and GetSourceRtf use it as the end of the
    /// last document.
    /// </summary>
    long m_TotalLength;
    internal string _fileName;
    Stream m_Stream;
    /// <summary>
    /// Counts matches of m_StartOfDoc2 during Open; a second match makes Open throw.
    /// </summary>
    public int MsWordFormatDocCount = 0;
    /// <summary>
    /// Header bytes before the first document, trimmed before m_EndOfHead; prepended to every
    /// extracted document so each slice is a complete RTF.
    /// </summary>
    byte[] m_Head;
    /// <summary>
    /// Absolute offsets of document starts, in ascending order because chunks are scanned front to
    /// back and the overlap is not scanned twice.
    /// </summary>
    List<long> DocPos = new List<long>();
    List<int> DocLen = new List<int>();
    /// <summary>
    /// Default byte cap for GetDocument, used when maxRtfLen is 0.
    /// </summary>
    public static int MaxRtfLength = 20000000;
    static byte[] m_StartOfDoc;
    static byte[] m_StartOfDoc2;
    static byte[] m_TextOfDoc;
    static byte[] m_Line;
    static byte[] m_EndOfHead;
    /// <summary>
    /// Markers are encoded once with CP1251 so they can be compared directly with the file's raw
    /// bytes.
    /// </summary>
    static EncodingWrapper m_RusEncoder = new EncodingWrapper(EncodingStandard.CP1251);

    static ConsultantFile()
    {
        m_StartOfDoc = m_RusEncoder.GetBytes("Название документа");
        m_StartOfDoc2 = MiscHelper.EncodeStringAscii("\\'cd\\'e0\\'e7\\'e2\\'e0\\'ed\\'e8\\'e5");
        m_TextOfDoc = m_RusEncoder.GetBytes("Текст документа");
        m_Line = m_RusEncoder.GetBytes("\\brdrt\\brdrs");
        m_EndOfHead = m_RusEncoder.GetBytes("\\titlepg");
    }

    /// <summary>
    /// Открыть файл
    /// </summary>
    /// <param name="fileName">имя</param>
    /// <returns>флаг успешности</returns>
    public  bool Open(string fileName, bool outPercentToConsole = false)
	{
        // FileShare.ReadWrite lets the file stay open elsewhere; the stream is disposed right
        // after scanning, so later getters reopen it through m_FileName.
        m_FileName = fileName;
        m_Stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        _fileName = System.IO.Path.GetFileName(fileName);
        bool res = Open(m_Stream, outPercentToConsole);
        if (m_Stream != null)
        {
            m_Stream.Dispose();
            m_Stream = null;
        }
        return res;
	}
    /// <summary>
    /// Открыть файл по внешнему потоку
    /// </summary>
    /// <param name="s">поток</param>
    /// <returns>флаг успешности</returns>
    public bool Open(Stream s, bool outPercentToConsole = false)
    {
        // The passed stream is kept in m_Stream and is released by Dispose; with m_FileName null
        // the getters do not close it.
        m_Stream = s;
        m_TotalLength = s.Length;
        byte[] buf = new byte[100000];
        // At least 20 bytes starting with "{\rtf1\" are required, otherwise Open returns false and
        // finds no documents.
        int cou = m_Stream.Read(buf, 0, 20);
        if (cou != 20) 
            return false;
        string str = System.Text.Encoding.ASCII.GetString(buf, 0, 20);
        if (!str.StartsWith("{\\rtf1\\")) 
            return false;
        m_Stream.Position = 0;
        // Progress output is limited to streams of 10000000 bytes or more, which also keeps
        // Length/100 nonzero in the division below.
        if (m_Stream.Length < 10000000) 
            outPercentToConsole = false;
        int percent = 0;
        for (; ; )
        {
            long pos = m_Stream.Position;
            int cou2 = m_Stream.Read(buf, 0, buf.Length);
            // Stop once a read returns no more than the overlap length, because the overlap left
            // after the step back cannot hold a new marker.
            if (cou2 <= m_StartOfDoc.Length + 4) 
                break;
            // Step back by the marker length plus four prefix bytes so that a marker split across
            // two reads is found whole, with its prefix, in the next read.
            m_Stream.Position -= (long)m_StartOfDoc.Length + 4;
            if (outPercentToConsole)
            {
                // Example: at pos 25000000 in a 50000000-byte stream, 25000000/500000 gives 50,
                // printed only when it differs from the last value.
                int pp = (int)(pos/(m_Stream.Length/100));
                if (pp != percent) 
                    Console.Write(" {0}%", (percent = pp));
            }
            // Bounding i by cou2 minus the marker length keeps buf[i + jj] inside the bytes
            // actually read.
            for (int i = 0; i < (cou2 - m_StartOfDoc2.Length); i++)
            {
                if (buf[i] == m_StartOfDoc2[0] && buf[i + 1] == m_StartOfDoc2[1])
                {
                    int jj;
                    for (jj = 0; jj < m_StartOfDoc2.Length; jj++)
                    {
                        if (buf[i + jj] != m_StartOfDoc2[jj]) 
                            break;
                    }
                    if (jj < m_StartOfDoc2.Length)
                        continue;
				    MsWordFormatDocCount++;
				    if (MsWordFormatDocCount > 1)
					    throw new Exception("Многодокументный файл К+ был модифицирован MS Word и поэтому не может быть корректно загружен.");
                }
            }
            // For every chunk after the first, the first 4 bytes are skipped. The previous chunk
            // already checked offsets up to cou2 - L - 1 (L is the marker length), and the next
            // read starts at cou2 - L - 4. Index 4 is therefore the first unchecked offset, and
            // the 4 bytes before it remain for the prefix test.
            for (int i = (pos == 0 ? 0 : 4); i < (cou2 - m_StartOfDoc.Length); i++)
            {
                if (buf[i] == m_StartOfDoc[0] && buf[i + 1] == m_StartOfDoc[1])
                {
                    int jj;
                    for (jj = 0; jj < m_StartOfDoc.Length; jj++)
                    {
                        if (buf[i + jj] != m_StartOfDoc[jj]) 
                            break;
                    }
                    if (jj < m_StartOfDoc.Length)
                        continue;
                    // A match counts only when preceded by a newline, or by "{\b" with an optional
                    // space. The start is moved back onto that prefix, so the slice begins with
                    // it. Example: "{\b " followed by the marker at i = 10 gives ii = 6.
                    int ii = i;
                    if (ii > 0 && buf[ii - 1] == '\n')
                        ii--;
                    else if (ii > 3)
                    {
                        if (buf[ii - 1] == ' ')
                            ii--;
                        if (buf[ii - 1] == 'b' && buf[ii - 2] == '\\' && buf[ii - 3] == '{')
                            ii -= 3;
                        else
                            continue;
                    }
                    else
                        continue;
                    DocPos.Add(pos+ii);
                    // The header comes only from the first chunk, as the bytes before the first
                    // accepted document; if no document starts in the first chunk, m_Head stays
                    // null and Open fails.
                    if (m_Head == null && pos == 0)
                    {
                        m_Head = new byte[ii];
                        for (jj = 0; jj < m_Head.Length; jj++)
                        {
                            m_Head[jj] = buf[jj];
                        }
                    }
                    // Jumps past the matched marker so its own bytes are not rescanned.
                    i += m_StartOfDoc.Length;
                }
            }
        }
        if (m_Head == null || DocPos.Count == 0)
            return false;
        // Cuts the header just before the first m_EndOfHead; without a match the header is kept
        // whole.
        for (int ii = 0; ii < m_Head.Length - m_EndOfHead.Length; ii++)
        {
            int j;
            for (j = 0; j < m_EndOfHead.Length; j++)
            {
                if (m_EndOfHead[j] != m_Head[ii + j]) 
                    break;
            }
            if (j >= m_EndOfHead.Length)
            {
                byte[] hh = new byte [ii];
                for (int jj = 0; jj < ii; jj++) 
                    hh[jj] = m_Head[jj];
                m_Head = hh;
                break;
            }
        }
        return true;
    }
    /// <summary>
    /// Закрыть файл
    /// </summary>
    public void Dispose()
    {
        // Can be called repeatedly because _Close checks m_Stream for null.
        _Close();
    }

    /// <summary>
    /// Закрыть файл
    /// </summary>
    public void _Close()
    {
        if (m_Stream != null) 
            m_Stream.Dispose();
        m_Stream = null;
    }
    /// <summary>
    /// Сколько найдено документов в файле
    /// </summary>
    public int DocumentsCount { get { return DocPos.Count; } }
    /// <summary>
    /// Получить очередной документ
    /// </summary>
    /// <param name="ind">индекс, начиная с 0</param>
    /// <param name="maxRtfLen">максимальная длина RTF-текста</param>
    /// <param name="ignoreContent">игнорировать RTF-текст документа</param>
    /// <param name="closeStream">для внесистемных файлов закрывать поток</param>
    /// <returns>null, если неправильный индекс или ошибка чтения файла</returns>
    public  ConsultantDocument GetDocument(int ind, int maxRtfLen = 0, bool ignoreContent = false, bool closeStream = false)
	{
        // A bad index returns null. A closed stream is reopened by file name, and a failure to
        // reopen also returns null.
        if (ind < 0 || ind >= DocPos.Count) 
            return null;
        if (m_Stream == null)
        {
          if (m_FileName == null) 
            return null;
            try
            {
                m_Stream = new FileStream(m_FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (Exception)
            {
                return null;
            }
        }
        if (maxRtfLen == 0) 
            maxRtfLen = MaxRtfLength;
		// A document spans from its own offset to the next document's offset, or to the stream end
		// for the last one; a short read returns null.
		long pos = DocPos[ind];
        long pos1 = 0;
        if((ind + 1) < DocPos.Count)
            pos1 = DocPos[ind + 1];
        else pos1=m_Stream.Length;
		byte[] buf = new byte[pos1 - pos];
		m_Stream.Position = pos;
		int cou = m_Stream.Read(buf, 0, buf.Length);
		if (cou != buf.Length) 
            return null;
        // The stream is closed here only when it was opened by name and closeStream is set;
        // otherwise it stays open for the next call.
        if (m_FileName != null && closeStream)
        {
            m_Stream.Dispose();
            m_Stream = null;
        }
        int i1 = 0;
        // i1 is the offset of the first m_TextOfDoc marker; 0 means it was not found, and then the
        // attribute text below covers the whole slice.
        for (int i = 0; i < (buf.Length - m_TextOfDoc.Length); i++)
        {
            if (buf[i] == m_TextOfDoc[0])
            {
                int jj;
                for (jj = 0; jj < m_TextOfDoc.Length; jj++)
                {
                    if (m_TextOfDoc[jj] != buf[i + jj]) 
                        break;
                }
                if (jj >= m_TextOfDoc.Length)
                {
                    i1 = i;
                    break;
                }
            }
        }
		ConsultantDocument res = new ConsultantDocument();
        if (!ignoreContent)
        {
            List<byte> buf2 = new List<byte>(buf.Length);
            buf2.AddRange(m_Head);
            if (i1 > 0)
            {
                int i0 = i1;
                if (i0 > 0 && buf[i0 - 1] == '\n')
                    i0--;
                else if (i0 > 3)
                {
                    if (buf[i0 - 1] == ' ')
                        i0--;
                    if (buf[i0 - 1] == 'b' && buf[i0 - 2] == '\\' && buf[i0 - 3] == '{')
                        i0 -= 3;
                }
				// Up to two times, moves i0 past the next m_Line marker found within 500 bytes,
				// stopping early when none is found.
				for (int k = 0; k < 2; k++)
				{
					bool ok = false;
					int jj = 0;
					for (int i = i0; i < (i0 + 500) && i < (buf.Length - m_Line.Length); i++)
					{
						if (buf[i] == m_Line[0])
						{
						    for (jj = 0; jj < m_Line.Length; jj++)
						    {
							    if (m_Line[jj] != buf[i + jj]) 
								    break;
						    }
						    if (jj >= m_Line.Length)
						    {
							    i0 = i + jj;
							    ok = true;
							    break;
						    }
						}
					}
					if (!ok)
						break;
				}
                int i2 = buf.Length;
                // i2 becomes the first m_Line marker in the last 300 bytes of the slice, or the
                // slice end if there is none.
                for (int i = Math.Max(0, buf.Length - 300); i < (buf.Length - m_Line.Length); i++)
                {
                    if (buf[i] == m_Line[0])
                    {
                        int jj;
                        for (jj = 0; jj < m_Line.Length; jj++)
                        {
                            if (m_Line[jj] != buf[i + jj]) 
                                break;
                        }
                        if (jj >= m_Line.Length)
                        {
                            i2 = i;
                            break;
                        }
                    }
                }
                // Advances start to just after the first "\par" found before i2 - 10.
                int start = i0 + m_TextOfDoc.Length;
                for (; start < (i2 - 10); start++)
                {
                    if (buf[start] == '\\' && buf[start + 1] == 'p' && buf[start + 2] == 'a' && buf[start + 3] == 'r')
                    {
                        start += 4;
                        break;
                    }
                }
                // A negative maxRtfLen means no limit in this copy loop.
                for (; start < i2; start++)
                {
                    if (buf2.Count < maxRtfLen || maxRtfLen < 0)
                        buf2.Add(buf[start]);
                    else
                        break;
                }
            }
            buf2.Clear();
            buf2.AddRange(m_Head);
            // The result is the header plus the raw slice, limited to maxRtfLen bytes of the
            // slice, or MaxRtfLength bytes when maxRtfLen is negative.
            int lim = maxRtfLen > 0 ? maxRtfLen : MaxRtfLength;
            // Example: with lim 20000000 and a 5000-byte slice, the whole slice is appended; a
            // slice of lim bytes or more contributes only its first lim bytes.
            if (lim > 0 && buf.Length < lim) 
                buf2.AddRange(buf);
            else
            {
                for (int i = 0; i < lim; i++)
                {
                    buf2.Add(buf[i]);
                }
            }
            // When below the limit, a closing brace is added if the last non-whitespace byte is
            // not '}'. The scan stops at index 1, so index 0 is never examined.
            if (buf2.Count < lim)
            {
                for (int i = buf2.Count - 1; i > 0; i--)
                {
                    char ch = Convert.ToChar(buf2[i]);
                    if (char.IsWhiteSpace(ch))
                    {
                    }
                    else
                    {
                        if (ch != '}') 
                            buf2.Add((byte)'}');
                        break;
                    }
                }
            }
            res.Rtf = buf2.ToArray();
        }
		res.DocIndex = ind;
		res.FileName = _fileName;
		// Attributes are parsed from the CP1251 text before the m_TextOfDoc marker, one RTF source
		// line at a time.
		string s = m_RusEncoder.GetString(buf, 0, (i1 == 0 ? buf.Length : i1));
		string[] lines = s.Split('\n');
		StringBuilder cur = new StringBuilder();
		string name = null;
		for (int i = 0; i < lines.Length; i++)
		{
            string li = lines[i].Trim();
            // Strips a leading "{\b" and the first '}' so bold lines parse like plain ones.
            // Example: "{\b Name}\par" becomes "Name\par".
            if (li.StartsWith("{\\b")) 
            {
                li = li.Substring(3).Trim();
                int ii = li.IndexOf('}');
                if (ii > 0)
                    li = li.Substring(0, ii) + li.Substring(ii + 1);
            }
			// While no name is pending, the first line ending in "\par" becomes the attribute
			// name.
			if (name == null)
			{
				if (MiscHelper.EndsWith(li, "\\par"))
				{
					name = li.Substring(0, li.Length - 4).Trim();
					continue;
				}
			}
			// A "\pard" line containing "\ql" ends the current attribute; only the first value
			// stored under each name is kept.
			if (li.StartsWith("\\pard"))
			{
				if (li.Contains("\\ql"))
				{
					if (cur.Length > 0 && name != null)
					{
						if (!res.Attrs.ContainsKey(name))
							res.Attrs.Add(name, cur.ToString());
					}
					name = null;
					cur.Length = 0;
				}
				continue;
			}
			// Value lines end in "\par" and do not start with a backslash; several of them are
			// joined with CRLF.
			if (MiscHelper.EndsWith(li, "\\par") && !li.StartsWith("\\"))
			{
				li = li.Substring(0, li.Length - 4).Trim();
				if (cur.Length > 0)
					cur.Append("\r\n");
				cur.Append(li);
			}
		}
		// Stores the last attribute, which has no closing "\pard" line after it.
		if (cur.Length > 0 && name != null)
		{
			if (!res.Attrs.ContainsKey(name))
				res.Attrs.Add(name, cur.ToString());
		}
        string val;
        if (res.Attrs.TryGetValue("Название документа", out val)) 
            res.Name = val;
        if (res.Attrs.TryGetValue("Источник публикации", out val)) 
            res.Source = val;
		return res;
	}

    /// <summary>
    /// Получить длину очередного документа
    /// </summary>
    /// <param name="ind">индекс, начиная с 0</param>
    /// <returns></returns>
    public int GetDocumentSize(int ind)
    {
        // Returns -1 for a bad index or a zero length. The size is slice plus header and does not
        // count a closing brace that GetSourceRtf may add.
        if (ind < 0 || ind >= DocPos.Count || m_TotalLength <= 0) 
            return -1;
        long pos = DocPos[ind];
        long pos1 = 0;
        if ((ind + 1) < DocPos.Count)
            pos1 = DocPos[ind + 1];
        else
            pos1 = m_TotalLength;
        return (int)(pos1 - pos + m_Head.Length);
    }
    /// <summary>
    /// Получить исходный текст документа в формате RTF
    /// </summary>
    /// <param name="ind">индекс, начиная с 0</param>
    /// <returns>null, если неправильный индекс или ошибка чтения файла</returns>
    public  byte[] GetSourceRtf(int ind)
    {
        // Same index check and reopen-by-name as GetDocument.
        if (ind < 0 || ind >= DocPos.Count) 
            return null;
        if (m_Stream == null) 
        {
            if (m_FileName == null) 
                return null;
            try
            {
                m_Stream = new FileStream(m_FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch(Exception)
            {
                return null;
            }
        }
        long pos = DocPos[ind];
        long pos1 = 0;
        if ((ind + 1) < DocPos.Count)
            pos1 = DocPos[ind + 1];
        else
            pos1 = m_TotalLength;
        byte[] buf = new byte[pos1 - pos];
        m_Stream.Position = pos;
        int cou = m_Stream.Read(buf, 0, buf.Length);
        if (cou != buf.Length)
            return null;
        // Unlike GetDocument, a stream opened by name is always closed after the read.
        if (m_FileName != null)
        {
            m_Stream.Dispose();
            m_Stream = null;
        }
        // Capacity includes one extra byte for a possible closing brace.
        List<byte> buf2 = new List<byte>(m_Head.Length + buf.Length + 1);
        buf2.AddRange(m_Head);
        buf2.AddRange(buf);
        // Adds '}' when the slice's last non-whitespace byte is not one; the check stops at index
        // 1 of the slice.
        for (int i = buf.Length-1; i > 0; i--)
        {
            char ch = Convert.ToChar(buf[i]);
            if (char.IsWhiteSpace(ch))
            {
            }
            else
            {
                if (ch != '}') 
                    buf2.Add((byte)'}');
                break;
            }
        }
        return buf2.ToArray();
    }
}
}
