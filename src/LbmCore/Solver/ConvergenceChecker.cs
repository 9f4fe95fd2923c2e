/*
 * Measures how much velocity changed between two steps as the root mean square, over non-solid
 * cells, of the squared change in both components. Array sizes come from ux, and the other arrays
 * are read over the same ranges. The result is zero when every cell is solid.
 */
using System.Threading.Tasks;

namespace LbmCore.Solver;

public static class ConvergenceChecker
{
    public static double ComputeVelocityResidual(
        double[,] prevUx,
        double[,] prevUy,
        double[,] ux,
        double[,] uy,
        bool[,] isSolid,
        bool enableParallel = false,
        ParallelOptions? parallelOptions = null)
    {
        var nx = ux.GetLength(0);
        var ny = ux.GetLength(1);

        if (!enableParallel)
        {
            var scalarSum = 0.0;
            var scalarCount = 0;

            for (var i = 0; i < nx; i++)
            {
                for (var j = 0; j < ny; j++)
                {
                    if (isSolid[i, j])
                    {
                        continue;
                    }

                    var du = ux[i, j] - prevUx[i, j];
                    var dv = uy[i, j] - prevUy[i, j];
                    scalarSum += (du * du) + (dv * dv);
                    scalarCount++;
                }
            }

            return scalarCount == 0 ? 0.0 : Math.Sqrt(scalarSum / scalarCount);
        }

        // Each row writes only its own slots, so threads share no running total. Summing the slots
        // afterwards in row order keeps the result independent of thread scheduling.
        var rowSum = new double[nx];
        var rowCount = new int[nx];

        // Null options fall back to a default ParallelOptions.
        Parallel.For(0, nx, parallelOptions ?? new ParallelOptions(), i =>
        {
            var localSum = 0.0;
            var localCount = 0;

            for (var j = 0; j < ny; j++)
            {
                if (isSolid[i, j])
                {
                    continue;
                }

                var du = ux[i, j] - prevUx[i, j];
                var dv = uy[i, j] - prevUy[i, j];
                localSum += (du * du) + (dv * dv);
                localCount++;
            }

            rowSum[i] = localSum;
            rowCount[i] = localCount;
        });

        var sum = 0.0;
        var count = 0;
        for (var i = 0; i < nx; i++)
        {
            sum += rowSum[i];
            count += rowCount[i];
        }

        return count == 0 ? 0.0 : Math.Sqrt(sum / count);
    }
}
