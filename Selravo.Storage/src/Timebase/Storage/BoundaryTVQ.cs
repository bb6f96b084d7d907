/*
 * Pairs a TVQ value with a boundary timestamp held in UTC.
 */
using System;
using Selravo.Storage.Domain;

namespace Selravo.Storage
{
    internal class BoundaryTVQ
    {
        internal readonly DateTime boundaryUtc;
        internal readonly BaseTVQ tvq;

        internal BoundaryTVQ(DateTime Boundary, BaseTVQ TVQ)
        {
            // ToUniversalTime treats an Unspecified kind as local time, so it shifts such values.
            boundaryUtc = Boundary.ToUniversalTime();
            tvq = TVQ;
        }
    }
}
