/*
 * Computes tile grids for scanning a stage range. GetTileCount finds how many tiles per axis cover
 * the range with at least a given percent overlap. GetTileOverlap works back from chosen counts to
 * the overlap percent those counts produce.
 */
using System;

namespace StageXYZ.Utilities
{
    public static class TileUtils
    {
        private const double TileGridMinRange = 50;
        
        public static Tuple<int, int> GetTileCount(double rangeX, double rangeY, double tileWidth, double tileHeight, double minTileOverlap)
        {
            // Overlap is in the same units as the tile: a 100-wide tile at 10% overlaps by 10.
            // With rangeX 300, totalWidth is 400 and the count is ceil(390 / 90) = 5.
            var tileOverlapX = tileWidth * minTileOverlap / 100;
            var tileOverlapY = tileHeight * minTileOverlap / 100;

            var totalWidth = rangeX + tileWidth;
            var totalHeight = rangeY + tileHeight;

            // This holds exactly when the range is below TileGridMinRange, and the axis then
            // shrinks to a single tile; for example rangeX 30 gives (100 - 10) / 90 = 1.
            if (totalWidth - TileGridMinRange < tileWidth)
            {
                totalWidth = tileWidth;
            }
            
            if (totalHeight - TileGridMinRange < tileHeight)
            {
                totalHeight = tileHeight;
            }
            
            var tileCountX = (int)Math.Ceiling((totalWidth - tileOverlapX) / (tileWidth - tileOverlapX));
            var tileCountY = (int)Math.Ceiling((totalHeight - tileOverlapY) / (tileHeight - tileOverlapY));
            
            return Tuple.Create(tileCountX, tileCountY);
        }
        
        public static Tuple<double, double> GetTileOverlap(
            double rangeX, double rangeY, double tileWidth, double tileHeight, int tileCountX, int tileCountY)
        {
            var totalWidth = rangeX + tileWidth;
            var totalHeight = rangeY + tileHeight;
            // Example: range 300, tile 100 and 5 tiles span 500 against 400 needed, so 100 of
            // overlap spreads over 4 gaps of 25 each, returned as 25%. A single tile has no gaps
            // and reports 0.
            var totalTileOverlapX = (tileCountX * tileWidth) - totalWidth;
            var totalTileOverlapY = (tileCountY * tileHeight) - totalHeight;
            var tileOverlapX = 0.0;

            if (tileCountX > 1)
            {
                tileOverlapX = totalTileOverlapX / (tileCountX - 1);
            }
            
            var tileOverlapY = 0.0;
            
            if (tileCountY > 1)
            {
                tileOverlapY = totalTileOverlapY / (tileCountY - 1);
            }
            
            return Tuple.Create((tileOverlapX / tileWidth) * 100, (tileOverlapY / tileHeight) * 100);
        }
    }
}
