/*
 * Choice between view 1, view 2, or both.
 */
namespace MicroscopeCommon.Models;

public enum ViewOptions
{
  View1,
  View2,
  View1And2
}
