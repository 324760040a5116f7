namespace SoftwareCommon.Models.Math;

/// <summary>
/// A quadratic over the image plane, f(x, y) = A + B x + C y + D x² + E x y + F y², as the
/// shading correction factors of one view.
/// </summary>
public readonly record struct Quad2D(double A, double B, double C, double D, double E, double F);
