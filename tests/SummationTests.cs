using System.IO;
using ClosedXML.Excel;
using Xunit;

namespace MatrixInverse.Tests
{
    // 002_MatrixInverse on <copy>\Log, then 001_MatrixInverse on <copy>. Octave levels per flow are energy sums
    // of the workbook's rows 2-4: F1 94.0, 96.0, 97.4, 99.9, 102.2, 100.9, 96.9, 90.9 and F2 95.5, 97.8, 99.1, 101.4,
    // 103.6, 101.7, 97.7, 91.7 dB. A path adds its distance term or path correction, surface correction and 3 dB;
    // its A-weighted bands (-26.2, -16.1, -8.6, -3.2, 0, 1.2, 1, -1.1) are summed as energies.
    public class SummationTests
    {
        static string RunBoth(string root, string culture = null)
        {
            Sample.Run("002_MatrixInverse", Path.Combine(root, "Log"), culture);
            return Sample.Run("001_MatrixInverse", root, culture);
        }

        [Fact]
        public void WritesBreakdownsAndSummaryAndMovesTheReflectionFilesUp()
        {
            string root = Sample.Copy();
            // On a machine whose culture writes decimal commas: the same figures, with decimal points.
            Assert.Contains("Run Time Total: ", RunBoth(root, "de_DE.UTF-8"));

            // R1-1: 55 for Hospital, 64.5 - 55 - 0.4 = 9.1 over. R1-2: 65 for Education, 65.3 is within the 0.4 margin.
            // R2-1: 70 for Domestic; its total holds its reflections of orders 1, 2 and 3.
            Assert.Equal(new[]
            {
                "R1-1,80,0,0,1,Hospital,55,64.5,9.1,None,None,64.5,9.1,65,65",
                "R1-2,80,40,0,2,Education,65,65.3,0,None,None,65.3,0,65,65",
                "R2-1,100,0,0,1,Domestic,70,62.6,0,None,None,62.6,0,63,63",
            }, Sample.Rows(root, "Result", "ResultSummary.csv"));

            // R1-2: S1-1 direct at 89.443 m (-20 log10(89.443) - 11 = -50.0; 63 Hz 94.0 - 50.0 + 0 + 3 = 47.0), S2-1 direct,
            // S1-1 reflected with -48.6, S1-2 reflected with -51.5 and its surface -2.5, and S1-2 diffracted, so not direct.
            Assert.Equal(new[]
            {
                ",,,SWL (dB(A)),,,,,,,,,,,,Diffraction Correction dB,,,,,,,,Total by Freq dB",
                "Source ID,Flow ID,Road Cat.,63Hz,125Hz,250Hz,500Hz,1kHz,2kHz,4kHz,8kHz,Path,Dist.,Road Surf.,Ground,63Hz,125Hz,250Hz,500Hz,1kHz,2kHz,4kHz,8kHz,63Hz,125Hz,250Hz,500Hz,1kHz,2kHz,4kHz,8kHz,Total-(dB(A))",
                "S1-1,F1,1,94,96,97.4,99.9,102.2,100.9,96.9,90.9,Direct,-50,0.0,3,0,0,0,0,0,0,0,0,47,49,50.4,52.9,55.2,53.9,49.9,43.9,59.6",
                "S2-1,F2,2,95.5,97.8,99.1,101.4,103.6,101.7,97.7,91.7,Direct,-52.3,1.0,3,0,0,0,0,0,0,0,0,47.2,49.5,50.8,53.1,55.3,53.4,49.4,43.4,59.4",
                "S1-1,F1,1,94,96,97.4,99.9,102.2,100.9,96.9,90.9,1 Refl,-48.6,0.0,3,0,0,0,0,0,0,0,0,48.4,50.4,51.8,54.3,56.6,55.3,51.3,45.3,61",
                "S1-2,F1,1,94,96,97.4,99.9,102.2,100.9,96.9,90.9,2 Refl,-51.5,-2.5,3,0,0,0,0,0,0,0,0,43,45,46.4,48.9,51.2,49.9,45.9,39.9,55.6",
                "S1-2,F1,1,94,96,97.4,99.9,102.2,100.9,96.9,90.9,Diffract,-49.1,-2.5,3,-20.2,-24.6,-25,-25,-25,-25,-25,-25,25.2,22.8,23.8,26.3,28.6,27.3,23.3,17.3,33",
            }, File.ReadAllLines(Path.Combine(root, "Result", "R1-2_breakdown.csv")));
            // Two header lines, then 5 and 6 paths.
            Assert.Equal(7, File.ReadAllLines(Path.Combine(root, "Result", "R1-1_breakdown.csv")).Length);
            Assert.Equal(8, File.ReadAllLines(Path.Combine(root, "Result", "R2-1_breakdown.csv")).Length);

            string reflections = Path.Combine(root, "Log", "Reflection_Input-Output");
            Assert.Empty(Directory.GetDirectories(reflections));
            Assert.Equal(7, Directory.GetFiles(reflections, "*_Reflection.csv").Length);
        }

        [Fact]
        public void MissingInputIsReportedByBothParts()
        {
            string root = Sample.Copy();
            File.Delete(Path.Combine(root, "Log", "Diffraction_Input-Output", "Barriers.csv"));
            File.Delete(Path.Combine(root, "Log", "Reflection_Input-Output", "Receivers.csv"));

            Assert.Equal("Input missing. Please Check.\n", Sample.Run("002_MatrixInverse", Path.Combine(root, "Log")));
            string printed = Sample.Run("001_MatrixInverse", root);

            Assert.StartsWith("Input missing. Please Check.\nRun Time Total: ", printed);
            Assert.Empty(Directory.GetFiles(Path.Combine(root, "Log", "Diffraction_Input-Output"), "*_Diffraction.csv"));
            Assert.Empty(Directory.GetFiles(Path.Combine(root, "Result")));
        }

        [Fact]
        public void ZeroOrBlankCellsCriteriaByUseAndNoDiffractionFile()
        {
            string root = Sample.Copy();
            // F2's 63 Hz cells 0, 0 and blank: no energy, so a level of 0 dB rather than 10 log10(3) = 4.8 dB.
            using (var book = new XLWorkbook(Path.Combine(root, "SoundPowerLevel_Results.xlsx")))
            {
                for (int row = 2; row < 4; row++)
                    book.Worksheet("F2").Cell(row, 2).Value = 0;
                book.Worksheet("F2").Cell(4, 2).Clear();
                book.Save();
            }
            string receivers = Path.Combine(root, "Log", "Reflection_Input-Output", "Receivers.csv");
            File.WriteAllText(receivers, File.ReadAllText(receivers).Replace("Hospital", "Office").Replace("Education", "Worship").Replace("Domestic", "Shop"));
            // R2-1's only path file gone: no diffraction file for it, so S2-1 reaches it directly.
            File.Delete(Path.Combine(root, "Log", "Diffraction_Input-Output", "output_1.csv"));
            RunBoth(root);

            // 63 Hz at R1-1 from S2-1 direct: 0 - 49.6 + 1.0 + 3 = -45.6.
            Assert.StartsWith("S2-1,F2,2,0,97.8,99.1,101.4,103.6,101.7,97.7,91.7,Direct,-49.6,1.0,3,0,0,0,0,0,0,0,0,-45.6,",
                Sample.Rows(root, "Result", "R1-1_breakdown.csv")[2]);
            // S2-1 direct at R2-1, 100 m away: -20 log10(100) - 11 = -51, so a total of 60.7 dB(A) and R2-1's 62.6 becomes 64.8.
            Assert.StartsWith("S2-1,F2,2,0,97.8,99.1,101.4,103.6,101.7,97.7,91.7,Direct,-51,1.0,3,", Sample.Rows(root, "Result", "R2-1_breakdown.csv")[3]);
            Assert.Equal(new[]
            {
                "R1-1,80,0,0,1,Office,70,64.5,0,None,None,64.5,0,65,65",
                "R1-2,80,40,0,2,Worship,65,65.3,0,None,None,65.3,0,65,65",
                "R2-1,100,0,0,1,Shop,55,64.8,9.4,None,None,64.8,9.4,65,65",
            }, Sample.Rows(root, "Result", "ResultSummary.csv"));
        }
    }
}
