// The host's part of the add-in's start: starts the Excel stand-in (stubs/Excel) with one workbook,
// puts console stand-ins in place of the add-in's three WPF windows, loads the add-in from its .dna
// (which calls its AutoOpen) and then does what each line of standard input says:
//   A1 text              types the text, or a formula "=Name(A1,B2)", into the cell
//   select C2            selects the cell          delete C2        clears the cell
//   ribbon <id> [item]   clicks the ribbon control  ribbon           shows the ribbon's controls
//   macro <name>         runs the add-in's macro    wait <seconds>   lets the add-in work
//   print                prints the used range      quit             removes the add-in (AutoClose)
//   open Book2           opens a new workbook       sheet Sheet2     inserts and activates a sheet
//   save Book2.xlsx      saves the workbook as      close            closes the workbook
// Usage: Workbook.exe [username password] < script.txt
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using ExcelStandIn;

namespace Workbook
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var login = new ConsoleLogin(args.Length > 0 ? args[0] : null, args.Length > 1 ? args[1] : null);
            var excel = ExcelHost.Start();
            ConsoleStandIns.Bind(login);
            excel.LoadAddIn(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VelreVia-AddIn.dna"));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (login.IsAsking)
                {
                    login.Answer(line);
                    continue;
                }
                if (Console.IsInputRedirected)
                {
                    Console.WriteLine("> " + line);
                }
                try
                {
                    if (!Do(excel, line.Trim()))
                    {
                        Environment.Exit(0);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            excel.Close();
            Environment.Exit(0);
        }

        private static bool Do(ExcelHost excel, string line)
        {
            var parts = line.Split(new[] { ' ' }, 2);
            var argument = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0].ToLowerInvariant())
            {
                case "":
                    break;
                case "quit":
                    excel.Close();
                    return false;
                case "print":
                    Console.Write(excel.Print());
                    break;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(argument, CultureInfo.InvariantCulture)));
                    break;
                case "select":
                    excel.Select(argument);
                    break;
                case "delete":
                    excel.Delete(argument);
                    break;
                case "macro":
                    excel.RunMacro(argument);
                    break;
                case "open":
                    excel.Open(argument);
                    break;
                case "sheet":
                    excel.AddSheet(argument);
                    break;
                case "save":
                    excel.SaveAs(argument);
                    break;
                case "close":
                    excel.CloseWorkbook();
                    break;
                case "ribbon":
                    var control = argument.Split(' ');
                    Console.Write(argument == "" ? excel.DescribeRibbon() : excel.Ribbon(control[0], control.Length > 1 ? control[1] : null) + Environment.NewLine);
                    break;
                default:
                    if (!Regex.IsMatch(parts[0], @"^([^!]+!)?\$?[A-Za-z]{1,3}\$?\d+$"))
                    {
                        Console.WriteLine("unknown command: " + parts[0]);
                        break;
                    }
                    excel.Type(parts[0], argument);
                    break;
            }
            return true;
        }
    }
}
