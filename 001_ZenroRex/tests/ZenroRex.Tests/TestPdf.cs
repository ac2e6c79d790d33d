/*
 * Builds an uncompressed PDF 1.4 by hand as ASCII text: a catalogue, a page tree, then a page
 * object and a content stream for each page, followed by a cross-reference table of byte offsets
 * and a trailer.
 */
using System.Text;

namespace ZenroRex.Tests;

/// <summary>Small PDFs made for the tests: A4 portrait pages, each a coloured block with its number.</summary>
public static class TestPdf
{
    public static byte[] Pages(int count)
    {
        // Objects are numbered from 1 in list order, so page p is object 2p+1 and its stream is
        // 2p+2; with 2 pages, Kids are 3 and 5 and the streams are 4 and 6.
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(' ', Enumerable.Range(0, count).Select(page => $"{3 + page * 2} 0 R"))}] /Count {count} >>"
        };
        for (var page = 1; page <= count; page++)
        {
            var content = $"0 0 1 rg 50 50 495 742 re f BT /F1 48 Tf 1 1 1 rg 100 700 Td (Page {page}) Tj ET";
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents {2 + page * 2} 0 R " +
                "/Resources << /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> >> >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var index = 0; index < objects.Count; index++)
        {
            // StringBuilder lengths equal byte offsets only because every character is ASCII.
            offsets.Add(pdf.Length);
            pdf.Append($"{index + 1} 0 obj\n{objects[index]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        // Each entry is exactly 20 bytes (10 digits, space, 5 digits, space, n, space, newline).
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
