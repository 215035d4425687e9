// Stand-in for Polytec's PSS-S-HOP software (process IRIS) and its NIR analyser: a device and its program, not rebuilt.
// Usage: IRIS [folder]   (folder defaults to ~/IRIS)
// It keeps HOP's PredOnline.ini in its folder (a plain default is written only when none exists), takes and deletes each
// logistics file (*.us) from LogisticPath, and on each trigger (a file named "trigger" in its folder: the trigger cable)
// scans: the next scan of samples.csv in its folder goes to ResultPath/PSSResults.txt and is appended to the CSV result
// table in ResultTablePath, with the ids of the last logistics file and the clock's timestamp.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

class Program
{
    static string _folder;
    static Dictionary<string, string> _ini;
    static readonly Dictionary<string, string> Ids = new Dictionary<string, string>();
    static int _scans;

    static void Main(string[] args)
    {
        _folder = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "IRIS");
        Directory.CreateDirectory(_folder);
        var iniPath = Path.Combine(_folder, "PredOnline.ini");
        if (!File.Exists(iniPath))
        {
            File.WriteAllLines(iniPath, new[]
            {
                "LogisticPath=" + Path.Combine(_folder, "logistic"),
                "ResultPath=" + Path.Combine(_folder, "results"),
                "ResultTablePath=" + Path.Combine(_folder, "tables"),
                "DecSep=.",
                "ListSep=,",
                "ImmediatelyReadAscii=1",
                "AsciiAuto=1",
                "ProjectName=MIRUS"
            });
        }
        _ini = File.ReadAllLines(iniPath).Select(line => line.Split('=', 2)).Where(kv => kv.Length == 2)
            .GroupBy(kv => kv[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1]);
        foreach (var key in new[] { "LogisticPath", "ResultPath", "ResultTablePath" })
        {
            Directory.CreateDirectory(Path.HasExtension(_ini[key]) ? Path.GetDirectoryName(_ini[key]) : _ini[key]);
        }
        Console.WriteLine($"IRIS stand-in running in {_folder}");

        var trigger = Path.Combine(_folder, "trigger");
        while (true)
        {
            foreach (var file in Directory.GetFiles(_ini["LogisticPath"], "*.us").OrderBy(File.GetLastWriteTimeUtc))
            {
                TakeLogistics(file);
            }
            if (File.Exists(trigger))
            {
                File.Delete(trigger);
                Scan();
            }
            Thread.Sleep(20);
        }
    }

    static void TakeLogistics(string file)
    {
        string[] lines;
        try
        {
            if (new FileInfo(file).Length == 0) return; // still being written
            lines = File.ReadAllLines(file);
            File.Delete(file);
        }
        catch (IOException)
        {
            return;
        }
        foreach (var kv in lines.Select(line => line.Split('=', 2)).Where(kv => kv.Length == 2))
        {
            Ids[kv[0].Trim()] = Unquote(kv[1].Trim());
        }
        Console.WriteLine($"took {Path.GetFileName(file)}: {string.Join(" ", lines)}");
        if (Ids.TryGetValue("REF", out var reference))
        {
            Console.WriteLine(reference == "JA" ? "reference measurement started" : "reference measurement finished");
            Ids.Remove("REF");
        }
    }

    static string Unquote(string field)
    {
        return field.Length > 1 && field.StartsWith('"') && field.EndsWith('"') ? field[1..^1].Replace("\"\"", "\"") : field;
    }

    static void Scan()
    {
        // samples.csv: scan,numspec,numspecok,name,value,u,h,s (one row a constituent; the scans are taken in turn)
        var rows = File.ReadAllLines(Path.Combine(_folder, "samples.csv")).Skip(1)
            .Where(line => !string.IsNullOrWhiteSpace(line)).Select(line => line.Split(',').Select(f => f.Trim()).ToArray()).ToList();
        var scans = rows.Select(r => r[0]).Distinct().ToList();
        var scanId = scans[_scans++ % scans.Count];
        var scan = rows.Where(r => r[0] == scanId).ToList();
        string sep = _ini["ListSep"], dec = _ini["DecSep"];
        string Number(string value) => double.Parse(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture).Replace(".", dec);
        string Field(string value) => value.Contains(sep) || value.Contains('"') ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
        string Line(IEnumerable<string> fields) => string.Join(sep, fields.Select(Field));

        int numSpec = int.Parse(scan[0][1]), numSpecOk = int.Parse(scan[0][2]);
        var used = (100 * numSpecOk / numSpec).ToString(CultureInfo.InvariantCulture);
        var timeStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        string Id(string key) => Ids.TryGetValue(key, out var value) ? value : "";
        var properties = scan.SelectMany((r, i) => new[] { $"Property_{i + 1}_Name", $"Property_{i + 1}_Value", $"Property_{i + 1}_U", $"Property_{i + 1}_H", $"Property_{i + 1}_S" });
        var values = scan.SelectMany(r => new[] { r[3], Number(r[4]), Number(r[5]), Number(r[6]), Number(r[7]) });
        var calName = _ini.TryGetValue("ProjectName", out var project) ? project : "";

        // written whole, then renamed into place, so that a reader never sees it half written
        var results = Path.Combine(_ini["ResultPath"], "PSSResults.txt");
        File.WriteAllText(results + ".tmp.txt",
            Line(new[] { "TimeStamp", "ID_REC", "ID_SERIES", "CalName", "ApplicationName", "NumSpec", "NumSpecOk", "Used%" }.Concat(properties)) + Environment.NewLine +
            Line(new[] { timeStamp, Id("ID_REC"), Id("ID_SERIES"), calName, "IRIS", numSpec.ToString(), numSpecOk.ToString(), used }.Concat(values)) + Environment.NewLine);
        File.Move(results + ".tmp.txt", results, true);

        var table = _ini["ResultTablePath"];
        if (!Path.HasExtension(table)) table = Path.Combine(table, $"Results_{DateTime.Now:yyyyMMdd}.csv");
        var text = new StringBuilder();
        if (!File.Exists(table))
        {
            text.AppendLine(Line(new[] { "TimeStamp", "ID_REC", "ID_SERIES", "CalName", "ApplicationName", "CPFName" }.Concat(properties).Concat(new[] { "NumSpec", "NumSpecOk", "Used%" })));
        }
        text.AppendLine(Line(new[] { timeStamp, Id("ID_REC"), Id("ID_SERIES"), calName, "IRIS", Id("CPFNAME") }.Concat(values).Concat(new[] { numSpec.ToString(), numSpecOk.ToString(), used })));
        File.AppendAllText(table, text.ToString());
        Console.WriteLine($"scanned {Id("ID_REC")}: {string.Join(" ", scan.Select(r => r[3] + "=" + r[4]))}");
    }
}
