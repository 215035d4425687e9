// Stand-in for the JS.Common library the Mirus host ships (JS.Common.Csv, JS.Common.Units).
// CSV parsing is handed to the framework's Microsoft.VisualBasic.FileIO.TextFieldParser (RFC 4180 quoting).
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace JS.Common.Units
{
    public enum Unit
    {
        None,
        Milliseconds
    }
}

namespace JS.Common.Csv
{
    public class CsvParseError
    {
        public IList<long> LineNumbers { get; } = new List<long>();
        public string Message { get; set; }
    }

    public class CsvPayload
    {
        public IList<string> Header { get; set; }
        public IList<IList<string>> Data { get; } = new List<IList<string>>();
    }

    public class CsvExtraction
    {
        public IList<CsvParseError> ParseErrors { get; } = new List<CsvParseError>();
        public CsvPayload CsvPayload { get; } = new CsvPayload();
    }

    public class CsvImporter
    {
        private readonly TextReader _reader;
        private readonly string _separator;

        public CsvImporter(TextReader reader, string separator)
        {
            _reader = reader;
            _separator = separator;
        }

        public CsvExtraction ExtractCsvPayload()
        {
            var extraction = new CsvExtraction();
            using (var parser = new TextFieldParser(_reader) { HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = false })
            {
                parser.SetDelimiters(_separator);
                while (!parser.EndOfData)
                {
                    try
                    {
                        var fields = parser.ReadFields();
                        if (extraction.CsvPayload.Header == null) extraction.CsvPayload.Header = fields;
                        else extraction.CsvPayload.Data.Add(fields);
                    }
                    catch (MalformedLineException ex)
                    {
                        var error = new CsvParseError { Message = ex.Message };
                        error.LineNumbers.Add(parser.ErrorLineNumber);
                        extraction.ParseErrors.Add(error);
                    }
                }
            }
            return extraction;
        }
    }
}
