/*
 * Writes small HTML and CSV reports into a per-instance temp folder and checks their exact markup.
 * TRService.Default is replaced each time, because the target loaded into it supplies the
 * last-modified text in the sources row. Each report is disposed before its file is read, so the
 * stream is flushed.
 */
using System;
using System.IO;
using System.Text;
using Xunit;
using static ImageInfo.Tests.TestXml;

namespace ImageInfo.Tests
{
    public class ReportTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ImageInfoTests" + Guid.NewGuid().ToString("N"));

        public ReportTests()
        {
            Directory.CreateDirectory(_folder);
            TRService.Default = new TRService();
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void ResultsHTML_WritesSourcesAndOverallResultsToTheReportFile()
        {
            // Loads a target with a DateLastModified element; its value appears next to the target
            // path in the sources row.
            Assert.True(TRService.Default.XmlGeneralInfo(true, TRConfiguration.Source.FILE,
                Reader("<ImagePal>" + SystemSection(more: "<DateLastModified>2020-05-04</DateLastModified>") + "</ImagePal>"), out _, out _));
            string path = Path.Combine(_folder, "report.html");

            using (var fs = new FileStream(path, FileMode.Create))
            using (var report = new ResultsHTML(fs))
            {
                report.BeginHTML("PC-01");
                report.StartCard("System information");
                // The target path contains < and >, and the expected HTML has them escaped.
                report.ConfigurationSources("Target", @"C:\cfg\<target>.xml", "Reference", "Download Server");
                // Each verdict becomes one cell whose class is the verdict's name and which holds
                // the same circle character.
                report.OverallResults(CompareResultOverallType.Warning, CompareResultOverallType.Error);
                report.EndCard();
                report.EndHTML();
            }

            string html = File.ReadAllText(path);
            Assert.StartsWith("<!DOCTYPE html>", html);
            Assert.Contains("<td class=\"Label\">Target</td><td class=\"\">C:\\cfg\\&lt;target&gt;.xml <span class=\"lastModified\">(last modified 2020-05-04)</span></td>", html);
            Assert.Contains("<td class=\"Label\">Reference</td><td class=\"\">Download Server</td>", html);
            Assert.Contains("<td class=\"Warning\">&#x2B24;</td>", html);
            Assert.Contains("<td class=\"Error\">&#x2B24;</td>", html);
            // EndHTML closes body and html and then writes the platform's newline.
            Assert.EndsWith("</body></html>" + Environment.NewLine, html);
        }

        [Fact]
        public void ResultsHTML_ShowsAnyOtherVerdictAsGood()
        {
            string path = Path.Combine(_folder, "good.html");
            using (var report = new ResultsHTML(new FileStream(path, FileMode.Create)))
            {
                // Unknown is shown like Good, so the file holds exactly two Good cells.
                report.OverallResults(CompareResultOverallType.Unknown, CompareResultOverallType.Good);
            }

            string html = File.ReadAllText(path);
            // Splitting on the cell text gives one more piece than there are occurrences, hence
            // the minus one.
            Assert.Equal(2, html.Split(new[] { "<td class=\"Good\">" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void ReportHTML_ListTablesNumberRowsAndLinkRelativeToTheReport()
        {
            string path = Path.Combine(_folder, "list.html");
            using (var report = new ReportHTML(new FileStream(path, FileMode.Create)))
            {
                // row is passed by ref and TableRowStart advances it, so rows alternate starting
                // with odd.
                int row = 0;
                report.StartTable(new[] { "Solution", "Version" });
                // The separator row spans both header columns, so its colspan is 2.
                report.TableRowSeparator("Contents");
                report.TableRowStart(ref row);
                // true makes the cell's text bold, as the expected <b>sp1</b> shows.
                report.TableCellStart("sp1", true);
                // Relative to the report folder, the link is sp1, a separator, then sp1.html.
                report.WriteLink("notes", ReportHTML.RelativePath(_folder, Path.Combine(_folder, "sp1", "sp1.html")));
                report.TableCellEnd();
                report.TableCell("1.0", false, true, 0, 2);
                report.TableRowEnd();
                report.TableRowStart(ref row);
                report.TableRowEnd();
                report.EndTable();
            }

            string html = File.ReadAllText(path);
            Assert.Contains("<tr class=\"separator\"><td colspan=\"2\">Contents</td></tr>", html);
            Assert.Contains("<tr class=\"odd\"><td><b>sp1</b><a href=\"sp1" + Path.DirectorySeparatorChar + "sp1.html\" target=\"_blank\">notes</a></td>", html);
            Assert.Contains("<td class=\"left\" rowspan=\"2\">1.0</td>", html);
            Assert.Contains("<tr class=\"even\">", html);
            // For sibling folders a and b the path climbs one level.
            Assert.Equal(".." + Path.DirectorySeparatorChar + "b", ReportHTML.RelativePath(Path.Combine(_folder, "a"), Path.Combine(_folder, "b")));
        }

        [Fact]
        public void ReportCSV_WritesTheTextAndSanitizesValuesForSpreadsheets()
        {
            string path = Path.Combine(_folder, "list.csv");
            // Sanitize quotes a value with a comma, trims spaces, wraps a number as ="123" and
            // doubles inner quotes; SizeInKb turns 1536 bytes, 1.5 KB, into 2.
            string line = string.Join(",", ReportCSV.Sanitize("Audio, Realtek"), ReportCSV.Sanitize(" 10.0.1 "), ReportCSV.Sanitize("123"),
                                      ReportCSV.Sanitize("say \"hi\""), ReportCSV.SizeInKb("1536"));

            ReportCSV.WriteAllText(path, line);

            Assert.Equal("\"Audio, Realtek\",10.0.1,=\"123\",\"say \"\"hi\"\"\",2", File.ReadAllText(path, Encoding.UTF8));
            // A value that is not a plain number gives 0.
            Assert.Equal("0", ReportCSV.SizeInKb("12 KB"));
        }
    }
}
