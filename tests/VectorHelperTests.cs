/*
 * Runs the same fixed inputs through both programs, loaded side by side through extern aliases
 * because each declares MatrixInverse.MatrixInverseProgram, and expects matching dot products,
 * cross products and signs.
 */
extern alias Summation;
extern alias Diffraction;
using Xunit;
using SummationProgram = Summation::MatrixInverse.MatrixInverseProgram;
using DiffractionProgram = Diffraction::MatrixInverse.MatrixInverseProgram;

namespace MatrixInverse.Tests
{
    public class VectorHelperTests
    {
        [Fact]
        public void BothPartsGiveDotProductCrossProductAndSign()
        {
            double[] a = { 1, 2, 3 }, b = { 4, -5, 6 };

            // 1·4 + 2·(−5) + 3·6 = 12.
            Assert.Equal(12, SummationProgram.DotProduct(a, b));
            Assert.Equal(12, DiffractionProgram.DotProduct(a, b));
            // (2·6 − 3·(−5), 3·4 − 1·6, 1·(−5) − 2·4) = (27, 6, −13).
            Assert.Equal(new double[] { 27, 6, -13 }, SummationProgram.CrossProduct(a, b));
            Assert.Equal(new double[] { 27, 6, -13 }, DiffractionProgram.CrossProduct(a, b));
            Assert.Equal(-1, SummationProgram.Sign(-2.5));
            Assert.Equal(-1, DiffractionProgram.Sign(-2.5));
            // Zero gives 0, not ±1.
            Assert.Equal(0, SummationProgram.Sign(0));
            Assert.Equal(0, DiffractionProgram.Sign(0));
        }
    }
}
