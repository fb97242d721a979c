/*
 * Runs the built console program as a child process, feeding menu choices through standard input.
 * The tests check its console output and the .xls workbooks it writes beside itself. They also
 * call MMSpreadSerializer directly with the program's Report type to check culture handling, round
 * trips and how hand-written workbooks are read. RunProgram returns the whole output only after
 * the program exits with code zero, and the file name is picked out of the program's "Name:
 * ...xls." message.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Xunit;

using TestConsoleApp.SpreadReports;
using MichelMax.Library.Spread.Serialization;

namespace TestConsoleApp.Tests
{
    // The program writes and lists its .xls files in its own folder, so its tests stay in this one class and run one after another.
    public class ProgramTests : IDisposable
    {
        #region Fields

        /// <summary>
        /// Namespace the serializer writes, used here to find Worksheet, Row, Cell and Data
        /// elements and their ss: attributes.
        /// </summary>
        private static readonly XNamespace Spreadsheet = "urn:schemas-microsoft-com:office:spreadsheet";

        private static readonly string ProgramPath = Path.Combine(AppContext.BaseDirectory, "TestConsoleApp.dll");

        private static readonly string ProgramFolder = Path.GetDirectoryName(ProgramPath);

        #endregion

        #region Constructor

        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so every test
        /// starts and ends with no .xls file in the program's folder.
        /// </summary>
        public ProgramTests()
        {
            RemoveReports();
        }

        #endregion

        #region Methods

        public void Dispose()
        {
            RemoveReports();
        }

        [Fact]
        public void MenuRejectsUnknownAndEmptyOptionsExitsOnThreeAndSpeaksPortuguese()
        {
            // Each rejected choice is followed by a blank line before the next prompt, so 9 and
            // one empty choice are rejected, the prompt appears three times and 3 ends the
            // program.
            string _output = RunProgram("9\n\n\n\n3\n");

            Assert.Equal(2, Regex.Matches(_output, "Invalid Option").Count);
            Assert.Equal(3, Regex.Matches(_output, "Select an option:").Count);
            // This run differs only in LANG, so the Portuguese prompt shows the menu text follows
            // the process locale.
            Assert.Contains("Selecione uma opcao:", RunProgram("3\n", "pt_BR.UTF-8"));
        }

        [Fact]
        public void OptionOneWritesTheReportAsAWorkbookBesideTheProgram()
        {
            // Option 1 followed by a blank line writes a workbook, and its full path is read back
            // from the output.
            string _fileName = Regex.Match(RunProgram("1\n\n3\n"), @"Name: (.+\.xls)\.").Groups[1].Value;
            XElement[] _sheets = XDocument.Load(_fileName).Root.Elements(Spreadsheet + "Worksheet").ToArray();

            Assert.Equal(ProgramFolder, Path.GetDirectoryName(_fileName));
            Assert.Equal(new[] { "Sheet One", "Sheet From Array", "Sheet From List" }, _sheets.Select(_sheet => (string)_sheet.Attribute(Spreadsheet + "Name")));
            // Each count is the header row plus the data rows, so 70000 items give 70001 rows.
            Assert.Equal(new[] { 2, 70001, 70001 }, _sheets.Select(_sheet => _sheet.Descendants(Spreadsheet + "Row").Count()));
            Assert.Equal("String:ColOne|String:ColTwo|String:ColThree", GetRowText(_sheets[0], 0));
            Assert.Equal(string.Format("String:String Value 0|DateTime:{0:yyyy-MM-dd}T00:00:00.000|Number:151.17", DateTime.Today), GetRowText(_sheets[0], 1));
            // Index 70000 is the last row, since index 0 is the header; DateTime cells carry
            // milliseconds as WriteCell formats them.
            Assert.Equal(string.Format("String:Row 69999|DateTime:{0:yyyy-MM-ddTHH:mm:ss.fff}|Number:10499.85", DateTime.Today.AddHours(69999)), GetRowText(_sheets[1], 70000));
            Assert.Equal(string.Format("String:Row 69999|DateTime:{0:yyyy-MM-ddTHH:mm:ss.fff}|Number:12599.82", DateTime.Today.AddMinutes(69999)), GetRowText(_sheets[2], 70000));
        }

        [Fact]
        public void OptionTwoListsTheWrittenReportAndPrintsItBack()
        {
            // Writes a report, lists files with option 2, picks number 1, then exits; the listing
            // numbers files with three digits.
            string _output = RunProgram("1\n\n2\n1\n\n3\n");
            string _fileName = Regex.Match(_output, @"Name: (.+\.xls)\.").Groups[1].Value;

            Assert.Contains("001 - " + _fileName, _output);
            // The printed header pads ColTwo with spaces, so the pattern allows any run of them.
            Assert.Matches(@"Report One:\s+ColOne\|ColTwo +\|ColThree\s+String Value 0\|\S+ 00:00:00\.000\|151\.17\s+Report From Array:", _output);
            Assert.Contains(string.Format("Row 69999|{0:yyyy-MM-dd HH:mm:ss.fff}|10499.85", DateTime.Today.AddHours(69999)), _output);
            Assert.Contains("Report From List:", _output);
            Assert.Contains(string.Format("Row 69999|{0:yyyy-MM-dd HH:mm:ss.fff}|12599.82", DateTime.Today.AddMinutes(69999)), _output);
        }

        [Fact]
        public void OptionTwoReportsNoFilesAWrongNumberAndFilesThatAreNoReport()
        {
            Assert.Contains("No files were found", RunProgram("2\n\n3\n"));

            File.WriteAllText(Path.Combine(ProgramFolder, "not-xml.xls"), "not a workbook");
            File.WriteAllText(Path.Combine(ProgramFolder, "no-sheets.xls"), "<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" />");
            // Option 2 is chosen three times: number 3 lies beyond the two files and is rejected
            // as an option, while numbers 1 and 2 both fail as files, one because it is not XML
            // and the other because Deserialize finds none of the named worksheets.
            string _output = RunProgram("2\n3\n\n2\n1\n\n2\n2\n\n3\n");

            Assert.Single(Regex.Matches(_output, "Invalid Option"));
            Assert.Equal(2, Regex.Matches(_output, @"Invalid File\.").Count);
        }

        [Fact]
        public void SerializeWritesInvariantNumbersUnderPortugueseAndDeserializeReadsTheSameValues()
        {
            CultureInfo _culture = CultureInfo.CurrentCulture;
            string _fileName = Path.GetTempFileName();
            MMSpreadSerializer _serializer = new MMSpreadSerializer(typeof(Report));
            Report _report = new Report();
            _report.OneRow = new ReportRow() { ColOne = "One", ColTwo = new DateTime(2026, 12, 10, 13, 14, 15, 160), ColThree = 151.17M };
            _report.ArrayRows = new[] { new ReportRow() { ColThree = -2.5M }, new ReportRow() { ColOne = "Two" } };
            _report.ListRows.Add(new ReportRow() { ColOne = "Three", ColTwo = DateTime.Today, ColThree = 1234567.89M });

            try
            {
                // pt-BR uses a comma as decimal separator, so finding 151.17 in the bytes shows
                // numbers are written with the invariant culture.
                CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
                byte[] _data = _serializer.Serialize(_report);
                File.WriteAllBytes(_fileName, _data);

                Assert.Contains(">151.17<", Encoding.UTF8.GetString(_data));
                // The file is read back, and every value must match once both reports are
                // flattened to text.
                Assert.Equal(GetReportText(_report), GetReportText((Report)_serializer.Deserialize(_fileName)));
                // Serializing a ReportRow as the root type must produce no Created element, the
                // path Serialize takes when Created is null.
                Assert.DoesNotContain("Created", Encoding.UTF8.GetString(new MMSpreadSerializer(typeof(ReportRow)).Serialize(new ReportRow())));
            }
            finally
            {
                // The culture is restored even when an assertion fails, so later tests on this
                // thread do not run under pt-BR.
                CultureInfo.CurrentCulture = _culture;
                File.Delete(_fileName);
            }
        }

        [Fact]
        public void DeserializeFollowsCellIndexesAndPassesOverWhatItDoesNotRead()
        {
            string _fileName = Path.GetTempFileName();
            // The hand-written workbook has elements and attributes the serializer never writes
            // and must pass over. It also has a cell placed by ss:Index, a data cell past the
            // header's only column, and an empty Table.
            File.WriteAllText(_fileName, "<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\"><Styles />"
                + "<Worksheet ss:Name=\"Sheet One\"><Table ss:ExpandedColumnCount=\"3\"><Column ss:Width=\"80\" />"
                + "<Row><Cell><Data ss:Type=\"String\">ColOne</Data></Cell><Cell><Data ss:Type=\"String\">ColTwo</Data></Cell><Cell><Data ss:Type=\"String\">ColThree</Data></Cell></Row>"
                + "<Row ss:Height=\"20\"><Cell ss:Index=\"3\"><Data ss:Type=\"Number\">1.5</Data></Cell></Row></Table><WorksheetOptions xmlns=\"urn:schemas-microsoft-com:office:excel\" /></Worksheet>"
                + "<Worksheet ss:Name=\"Sheet From Array\"><Table><Row><Cell><Data ss:Type=\"String\">ColOne</Data></Cell></Row><Row><Cell /><Cell><Data ss:Type=\"String\">x</Data></Cell></Row></Table></Worksheet>"
                + "<Worksheet ss:Name=\"Sheet From List\"><Table /></Worksheet></Workbook>");

            try
            {
                // Sheet One gives ColThree 1.5 through Index 3, and Sheet From Array gives one row
                // left at defaults because its only non-empty cell lies beyond the header. Sheet
                // From List gives an empty list, so only two rows appear.
                Assert.Equal("null|0001-01-01T00:00:00.000|1.5;null|0001-01-01T00:00:00.000|0.00", GetReportText((Report)new MMSpreadSerializer(typeof(Report)).Deserialize(_fileName)));
            }
            finally
            {
                File.Delete(_fileName);
            }
        }

        /// <summary>
        /// Runs the program once with the given keystrokes and locale and returns everything it
        /// printed.
        /// </summary>
        private static string RunProgram(string Input, string Language = "en_US.UTF-8")
        {
            string _result = null;
            ProcessStartInfo _startInfo = new ProcessStartInfo("dotnet", "\"" + ProgramPath + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            _startInfo.Environment["LANG"] = Language;
            // LC_ALL is removed so that LANG alone sets the child's locale.
            _startInfo.Environment.Remove("LC_ALL");

            using (Process _process = Process.Start(_startInfo))
            {
                // Output is read asynchronously before input is written, so the child cannot block
                // on a full output pipe while the test is still writing.
                Task<string> _output = _process.StandardOutput.ReadToEndAsync();
                _process.StandardInput.Write(Input);
                // Closing standard input gives the program end of input after the last keystroke.
                _process.StandardInput.Close();

                // A program still running after two minutes is killed together with its child
                // processes before the assertion fails, so no process outlives the test.
                bool _exited = _process.WaitForExit(120000);
                if (_exited == false)
                {
                    _process.Kill(true);
                }

                Assert.True(_exited, "The program did not exit after its input: " + Input);
                Assert.Equal(0, _process.ExitCode);
                _result = _output.Result;
            }

            return _result;
        }

        private static string GetRowText(XElement Sheet, int Index)
        {
            XElement _row = Sheet.Descendants(Spreadsheet + "Row").ElementAt(Index);
            // Each cell is rendered as its ss:Type and text, e.g. String:ColOne, and the cells are
            // joined with |.
            string _result = string.Join("|", _row.Elements(Spreadsheet + "Cell").Select(_cell => (string)_cell.Element(Spreadsheet + "Data").Attribute(Spreadsheet + "Type") + ":" + _cell.Value));

            return _result;
        }

        private static string GetReportText(Report Report)
        {
            // OneRow, then ArrayRows, then ListRows become one ;-separated string with invariant
            // formatting, showing a null ColOne as null and dates with milliseconds.
            string _result = string.Join(";", new[] { Report.OneRow }.Concat(Report.ArrayRows).Concat(Report.ListRows)
                .Select(_row => string.Format(CultureInfo.InvariantCulture, "{0}|{1:yyyy-MM-ddTHH:mm:ss.fff}|{2}", _row.ColOne ?? "null", _row.ColTwo, _row.ColThree)));

            return _result;
        }

        private static void RemoveReports()
        {
            // Deletes every .xls in the program's folder, including the files the tests write
            // there themselves.
            foreach (string _file in Directory.GetFiles(ProgramFolder, "*.xls"))
            {
                File.Delete(_file);
            }
        }
        #endregion
    }
}
