/*
 * Runs a console menu loop with two actions. Option 1 builds a large sample Report and writes it
 * through MMSpreadSerializer to a timestamped .xls file beside the executable. Option 2 lists the
 * .xls files in that same folder and reads a chosen one back to print its rows. Both actions use
 * GetCurrentPath, so files written by option 1 are the ones option 2 finds. Every prompt uses
 * Portuguese text only when the current culture name is exactly pt-BR, and English otherwise.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Globalization;
using System.Collections.Generic;

using TestConsoleApp.SpreadReports;
using MichelMax.Library.Spread.Serialization;

namespace TestConsoleApp
{
    class Program
    {
        #region Methods

        /// <summary>
        /// Loops until option 3 clears the flag. Each action ends by waiting for Enter, and the
        /// screen is then cleared and the menu redrawn, so output from the previous action is gone.
        /// </summary>
        static void Main(string[] args)
        {
            bool _continue = true;
            string _keyPressed = null;

            while (_continue)
            {
                _keyPressed = null;
                Console.Clear();
                Console.WriteLine(GetMenu());

                // ReadLine returns null when input ends, and IsNullOrEmpty treats that like an
                // empty line, so both show the invalid-option message.
                _keyPressed = Console.ReadLine();
                if (string.IsNullOrEmpty(_keyPressed) == false)
                {
                    // Input is trimmed first, so " 2 " selects option 2, while any other text
                    // falls to the invalid-option branch.
                    switch (_keyPressed.Trim())
                    {
                        case "1": GenerateAndSerialize();
                            break;
                        case "2": ListAndDeserialize();
                            break;
                        case "3": _continue = false;
                            break;
                        default:
                            Console.WriteLine(GetInvalidCommandMessage());
                            Console.ReadLine();
                            break; 
                    }
                }
                else
                {
                    Console.WriteLine(GetInvalidCommandMessage());
                    Console.ReadLine();
                }
            }
        }

        private static string GetMenu()
        {
            StringBuilder _result = new StringBuilder();

            // The comparison is exact, so a culture such as pt-PT or neutral pt still gets the
            // English menu.
            if (CultureInfo.CurrentCulture.Name != "pt-BR")
            {
                _result.Append("Select an option:\r\n");
                _result.Append("1 - Generate a Report and serialize it.\r\n");
                _result.Append("2 - Deserialize a \"Microsoft Excel XML\" Report saved as \".xls\".\r\n");
                _result.Append("3 - Exit.\r\n");
            }
            else
            {
                _result.Append("Selecione uma opcao:\r\n");
                _result.Append("1 - Gerar um Relatorio e Serializa-lo.\r\n");
                _result.Append("2 - Deserializar um Relatorio \"Microsoft Excel XML\" salvo como \".xls\".\r\n");
                _result.Append("3 - Sair.\r\n");
            }

            return _result.ToString();
        }

        private static string GetInvalidCommandMessage()
        {
            string _result = null;

            if (CultureInfo.CurrentCulture.Name != "pt-BR")
            {
                _result = "Invalid Option\r\nPress [Enter] to continue...";
            }
            else
            {
                _result = "Opção Invalida\r\nPressione [Enter] para continuar...";
            }

            return _result;
        }

        private static string GetFileGeneratedMessage(string FileName)
        {
            string _result = null;

            if (CultureInfo.CurrentCulture.Name != "pt-BR")
            {
                _result = string.Format("The Report was serialized with sucess.\r\nName: {0}.\r\nPress [Enter] to continue...", FileName);
            }
            else
            {
                _result = string.Format("O Relatorio foi gerado com sucesso.\r\nNome: {0}.\r\nPressione [Enter] para continuar...", FileName);
            }

            return _result;
        }

        private static string GetSelectFileMessage()
        {
            string _result = null;

            if (CultureInfo.CurrentCulture.Name != "pt-BR")
            {
                _result = "Select wich file you would like to Deserilize:\r\n";
            }
            else
            {
                _result = "Selecione qual arquivo voce gostaria de Deserializar:\r\n";
            }

            return _result;
        }

        private static string GetNoFileFoundMessage()
        {
            string _result = null;

            if (CultureInfo.CurrentCulture.Name != "pt-BR")
            {
                _result = "No files were found to be Deserilize.\r\nPress [Enter] to continue...\r\n";
            }
            else
            {
                _result = "Nenhum arquivo foi encontrado para ser deserializado.\r\nPressione [Enter] para continuar..\r\n";
            }

            return _result;
        }

        private static string GetReportDataMessage()
        {
            string _result = null;

            if (CultureInfo.CurrentCulture.Name != "pt-BR")
            {
                _result = "Report data below.\r\nPress [Enter] to continue...\r\n";
            }
            else
            {
                _result = "Dados do relatorio abaixo.\r\nPressione [Enter] para continuar..\r\n";
            }

            return _result;
        }

        private static string GetInvalidFileMessage()
        {
            string _result = null;

            if (CultureInfo.CurrentCulture.Name != "pt-BR")
            {
                _result = "Invalid File.\r\nPress [Enter] to continue...\r\n";
            }
            else
            {
                _result = "Arquivo Invalido.\r\nPressione [Enter] para continuar..\r\n";
            }

            return _result;
        }

        /// <summary>
        /// Puts one standalone row plus 70000 rows into both the array and the list, serializes the
        /// whole Report to bytes and writes them in one call. Array rows step ColTwo by hours and
        /// list rows by minutes, and ColThree differs too: for row 2 the array holds 0.30 and the
        /// list 0.36.
        /// </summary>
        private static void GenerateAndSerialize()
        {
            Report _report = new Report();
            _report.OneRow.ColOne = "String Value 0";
            _report.OneRow.ColTwo = DateTime.Today;
            _report.OneRow.ColThree = 151.17M;

            _report.ArrayRows = new ReportRow[70000];
            for (int _i = 0; _i < 70000; _i++)
            {
                _report.ArrayRows[_i] = new ReportRow();
                _report.ArrayRows[_i].ColOne = string.Format("Row {0}", _i);
                _report.ArrayRows[_i].ColTwo = DateTime.Today.AddHours(_i);
                _report.ArrayRows[_i].ColThree = _i * 0.15M;

                // ListRows is added to without being assigned here, so it must already exist once
                // the Report is constructed.
                _report.ListRows.Add(new ReportRow()
                {
                    ColOne = string.Format("Row {0}", _i),
                    ColTwo = DateTime.Today.AddMinutes(_i),
                    ColThree = _i * 0.18M
                });
            }

            MMSpreadSerializer _serializer = new MMSpreadSerializer(typeof(Report));
            byte[] _serializedData = _serializer.Serialize(_report);

            // The timestamp uses hyphens instead of colons because Windows file names cannot
            // contain colons, and the milliseconds make two runs within the same second unlikely
            // to produce the same name.
            string _fileName = Path.Combine(GetCurrentPath(), string.Format("{0:yyyy-MM-dd HH-mm-ss-fff}.xls", DateTime.Now));
            File.WriteAllBytes(_fileName, _serializedData);

            Console.WriteLine(GetFileGeneratedMessage(_fileName));
            Console.ReadLine();
        }

        /// <summary>
        /// Lists every .xls file in the executable's folder, numbered from 001, and maps the typed
        /// number back to an array index. Any .xls file is listed, not only ones written by option
        /// 1; unreadable ones are handled in DeserializeAndPrint.
        /// </summary>
        private static void ListAndDeserialize()
        {
            string _selectedFile = null;
            int _selectedFileIndex = -1;
            string[] _savedReports = Directory.GetFiles(GetCurrentPath(), "*.xls");

            if (_savedReports != null)
            {
                if (_savedReports.Length > 0)
                {
                    Console.WriteLine(GetSelectFileMessage());
                    for (int _i = 0; _i < _savedReports.Length; _i++)
                    {
                        Console.WriteLine(string.Format("{0:000} - {1}", _i + 1, _savedReports[_i]));
                    }

                    _selectedFile = Console.ReadLine();
                    _selectedFileIndex = GetSelectedFileIndex(_selectedFile);
                    // With three files, typing 3 gives index 2 and is accepted, while typing 0 or
                    // 4 gives -1 or 3 and shows the invalid-option message, as does the -1
                    // returned for unparsable text.
                    if (_selectedFileIndex > -1 && _selectedFileIndex < _savedReports.Length)
                    {
                        DeserializeAndPrint(_savedReports[_selectedFileIndex]);
                    }
                    else
                    {
                        Console.WriteLine(GetInvalidCommandMessage());
                        Console.ReadLine();
                    }
                }
                else
                {
                    Console.WriteLine(GetNoFileFoundMessage());
                    Console.ReadLine();
                }
            }
            else
            {
                Console.WriteLine(GetNoFileFoundMessage());
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Any exception from Deserialize, such as a file that is not a readable report, is
        /// swallowed and leaves the report null. That routes to the invalid-file message instead of
        /// ending the menu loop.
        /// </summary>
        private static void DeserializeAndPrint(string FileName)
        {
            Report _deserilizedReport = null;
            MMSpreadSerializer _serializer = new MMSpreadSerializer(typeof(Report));

            try
            {
                _deserilizedReport = (Report)_serializer.Deserialize(FileName);
            }
            catch (Exception)
            {
            }

            if (_deserilizedReport != null)
            {
                Console.Clear();
                Console.WriteLine(GetReportDataMessage());

                Console.WriteLine("Report One:");
                // The header pads ColTwo to 24 characters. Each row pads the formatted date
                // together with its trailing pipe to 24 characters, and prints ColThree with two
                // decimals, so 151.17 stays 151.17 and 0.3 becomes 0.30.
                Console.WriteLine(string.Format("{0}|{1,-24}|{2}", "ColOne", "ColTwo", "ColThree"));
                Console.WriteLine(string.Format("{0}|", _deserilizedReport.OneRow.ColOne)
                                + string.Format("{0,-24}", string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}|", _deserilizedReport.OneRow.ColTwo))
                                + string.Format("{0:0.00}", _deserilizedReport.OneRow.ColThree)
                                );

                Console.WriteLine("Report From Array:");
                foreach (var _row in _deserilizedReport.ArrayRows)
                {
                    // The header line is repeated before every row, so the output alternates
                    // header and data lines for all 70000 rows.
                    Console.WriteLine(string.Format("{0}|{1,-24}|{2}", "ColOne", "ColTwo", "ColThree"));
                    Console.WriteLine(string.Format("{0}|", _row.ColOne)
                                    + string.Format("{0,-24}", string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}|", _row.ColTwo))
                                    + string.Format("{0:0.00}", _row.ColThree)
                                    );
                }

                Console.WriteLine("Report From List:");
                foreach (var _row in _deserilizedReport.ListRows)
                {
                    Console.WriteLine(string.Format("{0}|{1,-24}|{2}", "ColOne", "ColTwo", "ColThree"));
                    Console.WriteLine(string.Format("{0}|", _row.ColOne)
                                    + string.Format("{0,-24}", string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}|", _row.ColTwo))
                                    + string.Format("{0:0.00}", _row.ColThree)
                                    );
                }

                // Dispose is called only after both loops have finished reading the rows.
                _deserilizedReport.Dispose();

                Console.ReadLine();
            }
            else
            {
                Console.WriteLine(GetInvalidFileMessage());
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Turns the user's 1-based choice into a 0-based index, so " 5 " becomes 4. Text that is
        /// null, empty, non-numeric or outside the Int32 range throws inside the try and leaves the
        /// result at -1, which the caller rejects.
        /// </summary>
        private static int GetSelectedFileIndex(string Selected)
        {
            int _result = -1;

            try
            {
                _result = Convert.ToInt32(Selected.Trim());
                _result--;
            }
            catch (Exception) { }

            return _result;
        }

        private static string GetCurrentPath()
        {
            string _path = new Uri(Assembly.GetExecutingAssembly().CodeBase).AbsolutePath;
            _path = _path.Replace("\\", "/");
            _path = _path.Replace("%20", " ");
            _path = _path.Substring(0, _path.LastIndexOf("/"));

            return _path;
        }
        #endregion
    }
}
