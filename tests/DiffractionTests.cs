using System.IO;
using System.Linq;
using Xunit;

namespace MatrixInverse.Tests
{
    // 002_MatrixInverse on <copy>\Log. The wavelength of band i is 331 * sqrt(1.0915750915747562) / f,
    // about 345.82 / f m; a correction is -10 log10(3 + 20 / wavelength * spacing factor * path difference
    // * extra factor), less 3 dB for a height match, floored at -20 dB (one barrier) or -25 dB (several).
    public class DiffractionTests
    {
        static string RunOn(string root)
        {
            Sample.Run("002_MatrixInverse", Path.Combine(root, "Log"));
            return Path.Combine(root, "Log", "Diffraction_Input-Output");
        }

        static void WritePaths(string root, params string[] rows)
        {
            string folder = Path.Combine(root, "Log", "Diffraction_Input-Output");
            File.Delete(Path.Combine(folder, "output_1.csv"));
            File.WriteAllLines(Path.Combine(folder, "output_0.csv"), new[] { "SourceID,ReceiverID,Flag,Point,X,Y,Z" }.Concat(rows));
        }

        [Fact]
        public void WritesOneDiffractionFilePerReceiverAndRemovesTheWorkFolders()
        {
            string folder = RunOn(Sample.Copy());

            // S1-1 (0,0,0) over B1 at (40,0,30) to R1-1 (80,0,0): legs 50 + 50 against 80 m, so 20 m more;
            // distance term -20 log10(80) - 11 = -49.1; at 63 Hz -10 log10(3 + 20 / 5.489 * 20) = -18.8, the rest floor at -20.
            // Its first point is the source itself. S1-2's row of three columns gives no line.
            Assert.Equal(new[] { "S1-1,F1,R1-1,80,100,20,-49.1,-18.8,-20,-20,-20,-20,-20,-20,-20" }, Sample.Rows(folder, "R1-1_Diffraction.csv"));
            // S1-2 (0,40,0) over B1 (40,40,30) then B2 (60,40,20) to R1-2 (80,40,0): 50 + 22.361 + 28.284 = 100.645 m;
            // spacing 22.361 m gives factors 1.36 at 63 Hz and 1.93 at 125 Hz: -20.2, -24.6, then the floor of -25.
            Assert.Equal(new[] { "S1-2,F1,R1-2,80,100.645,20.645,-49.1,-20.2,-24.6,-25,-25,-25,-25,-25,-25" }, Sample.Rows(folder, "R1-2_Diffraction.csv"));
            // S2-1 (20,-60,0) over B2 (60,-30,10) to R2-1 (100,0,0), flag No at 100 m: legs of 50.990 m, 1.980 m more,
            // extra factor 10^(-sqrt(50.990 * 50.990 * 100 / 3.960) / 2000) = 0.745; distance term -51.
            Assert.Equal(new[] { "S2-1,F2,R2-1,100,101.98,1.98,-51,-9.2,-11.4,-13.9,-16.6,-19.5,-20,-20,-20" }, Sample.Rows(folder, "R2-1_Diffraction.csv"));

            Assert.Empty(Directory.GetDirectories(folder));
            Assert.True(File.Exists(Path.Combine(folder, "output_0.csv")) && File.Exists(Path.Combine(folder, "output_1.csv")));
        }

        [Fact]
        public void FirstPointAndBarrierCount()
        {
            string root = Sample.Copy();
            WritePaths(root,
                // The sample's path with its source group left out: the same result.
                "S1-1,R1-1,Yes,B1,40,0,30,R1-1,80,0,0",
                // Two barrier points in one place: no spacing, so a factor of 1, but the floor of several barriers:
                // 125 Hz -10 log10(3 + 20 / 2.767 * 20) = -21.7 and 250 Hz -24.7 stay.
                "S1-1,R1-1,Yes,B1,40,0,30,B1,40,0,30,R1-1,80,0,0");

            Assert.Equal(new[]
            {
                "S1-1,F1,R1-1,80,100,20,-49.1,-18.8,-20,-20,-20,-20,-20,-20,-20",
                "S1-1,F1,R1-1,80,100,20,-49.1,-18.8,-21.7,-24.7,-25,-25,-25,-25,-25",
            }, Sample.Rows(RunOn(root), "R1-1_Diffraction.csv"));
        }

        [Fact]
        public void ExtraFactorHeightMatchAndShortRows()
        {
            string root = Sample.Copy();
            WritePaths(root,
                // Flag Yes at 100 m: no extra factor (the sample's No gives -9.2 at 63 Hz).
                "S2-1,R2-1,Yes,B2,60,-30,10,R2-1,100,0,0",
                // B2's flag is No and the first point's z is its height of 20: 3 dB more, after the extra factor
                // 10^(-sqrt(53.852 * 53.852 * 100 / 15.406) / 2000) = 0.854: 63 Hz -14.3 - 3 = -17.3.
                "S2-1,R2-1,No,B2,60,-30,20,R2-1,100,0,0",
                // Seven columns: skipped.
                "S1-2,R2-1,No,B1,40,20,30",
                // Flag No under 100 m: no extra factor, as in the sample's row with Yes.
                "S1-1,R1-1,No,S1-1,0,0,0,B1,40,0,30,R1-1,80,0,0");

            string folder = RunOn(root);
            Assert.Equal(new[]
            {
                "S2-1,F2,R2-1,100,101.98,1.98,-51,-10.1,-12.4,-15,-17.8,-20,-20,-20,-20",
                "S2-1,F2,R2-1,100,107.703,7.703,-51,-17.3,-20,-20,-20,-20,-20,-20,-20",
            }, Sample.Rows(folder, "R2-1_Diffraction.csv"));
            Assert.Equal(new[] { "S1-1,F1,R1-1,80,100,20,-49.1,-18.8,-20,-20,-20,-20,-20,-20,-20" }, Sample.Rows(folder, "R1-1_Diffraction.csv"));
        }
    }
}
