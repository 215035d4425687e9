// Stand-in for the JS.Common library the Mirus host ships (JS.Common.Csv, JS.Common.Units).
// CSV parsing (RFC 4180 quoting) is handed to the served CsvHelper package: Debian's Mono has no Microsoft.VisualBasic.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CsvHelper;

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
            var options = new CsvReaderOptions
            {
                Separator = _separator[0],
                HasHeader = false,
                TrackLineNumbers = true,
                OnMalformedRecord = record => extraction.ParseErrors.Add(new CsvParseError { LineNumbers = { record.LineNumber }, Message = record.Reason.ToString() })
            };
            using (var reader = CsvReader.Create(_reader, options, true))
            {
                while (reader.Read())
                {
                    var fields = Enumerable.Range(0, reader.FieldCount).Select(reader.GetString).ToList();
                    if (extraction.CsvPayload.Header == null) extraction.CsvPayload.Header = fields;
                    else extraction.CsvPayload.Data.Add(fields);
                }
            }
            return extraction;
        }
    }
}
