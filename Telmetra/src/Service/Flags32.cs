/*
 * Keeps a 32-bit mask that starts at zero; callers test, set and clear bits by passing masks.
 */
namespace Telmetra.Service
{
    internal class Flags32
    {
    uint m_dwFlags;

    public Flags32()
    {
        m_dwFlags = 0;
    }


    /// <summary>
    /// Returns true if any bit of the mask is set, so IsSet(0x6) is true when only 0x2 is set.
    /// </summary>
    public bool IsSet(uint c)
    {
        return (m_dwFlags & c) != 0;
    }

    public void Set(uint f)
    {
        m_dwFlags |= f;
    }

    public void Clear(uint f)
    {
        m_dwFlags &= ~f;
    }

    }

}
