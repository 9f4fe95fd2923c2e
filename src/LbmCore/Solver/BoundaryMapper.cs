/*
 * Turns a wind vector into a boundary layout. The axis with the larger component sets the inflow
 * and outflow sides, and the other two sides become lateral. Every mapping returned here marks
 * both lateral sides open.
 */
namespace LbmCore.Solver;

public static class BoundaryMapper
{
    public static BoundaryMapping FromWind(double windX, double windY)
    {
        if (Math.Abs(windX) < 1e-12 && Math.Abs(windY) < 1e-12)
        {
            throw new ArgumentException("Wind vector cannot be zero.");
        }

        // Ties go to the x axis: (3, -3) gives inflow Left, while (0, -2) gives inflow Top and
        // outflow Bottom.
        if (Math.Abs(windX) >= Math.Abs(windY))
        {
            if (windX >= 0)
            {
                return new BoundaryMapping(DomainSide.Left, DomainSide.Right, DomainSide.Bottom, DomainSide.Top, true);
            }

            return new BoundaryMapping(DomainSide.Right, DomainSide.Left, DomainSide.Bottom, DomainSide.Top, true);
        }

        if (windY >= 0)
        {
            return new BoundaryMapping(DomainSide.Bottom, DomainSide.Top, DomainSide.Left, DomainSide.Right, true);
        }

        return new BoundaryMapping(DomainSide.Top, DomainSide.Bottom, DomainSide.Left, DomainSide.Right, true);
    }
}
