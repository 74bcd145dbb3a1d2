/*
 * Holds PCL5 page settings as a value type (raster resolution, unit of measure, vertical motion
 * index and orientation), with a constructor that copies them from another instance.
 */
namespace Renvolia.Watchdoc.PDL.HP.PCL5
{
    using Renvolia;

    using Renvolia.Diagnostics;
    using Renvolia.Diagnostics.Contracts;
    using Renvolia.IO;
    using Renvolia.Watchdoc.PDL.HP.PJL;
    using Renvolia.Text;
    using Renvolia.Tools;


    #region Internal Structures ...

    internal struct PCL5PageParameters
    {
        public int RasterDPI;
        public int UnitOfMeasure;
        public int VerticalMotionIndex;
        public bool Landscape;

        /// <summary>
        /// Copies each field by name, so any new field must also be added here or it stays at its
        /// default.
        /// </summary>
        public PCL5PageParameters(PCL5PageParameters source)
        {
            RasterDPI = source.RasterDPI;
            UnitOfMeasure = source.UnitOfMeasure;
            VerticalMotionIndex = source.VerticalMotionIndex;
            Landscape = source.Landscape;
        }
    }

    #endregion Internal Structures ...
}
