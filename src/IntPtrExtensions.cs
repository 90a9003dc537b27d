/*
 * Narrows a pointer-sized value to int through a 64-bit read, which keeps only the low 32 bits in
 * an unchecked context.
 */
using System;

namespace V
{
  internal static class IntPtrExtensions
  {
    public static int CastToInt32(this IntPtr intPtr)
    {
      return (int)intPtr.ToInt64();
    }
  }
}
