namespace Photomanipulation.Models
{
    /// <summary>
    /// An enumerated type defining supported laser scanning schemes.
    /// </summary>
    public enum RegionType
    {
        /// <summary>Static spot scanning without movement.</summary>
        Point,
        /// <summary>Static line scanning without movement.</summary>
        Line,
        /// <summary>Progressive rectangular line scanning.</summary>
        Rectangle,
        /// <summary>Progressive elliptical line scanning.</summary>
        Ellipse
    }
}
