/*
 * A rectangle stored as its left, top, right and bottom integer edges rather than as a position
 * and size.
 */
namespace Win32
{
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;

        public RECT(int left, int top, int right, int bottom)
        {
            this.@left = left;
            this.@top = top;
            this.@right = right;
            this.@bottom = bottom;
        }
    }
}
