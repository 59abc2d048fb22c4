/*
 * A pair of integer x and y coordinates, with a constructor that sets both.
 */
namespace Win32
{
    public struct POINT
    {
        public int x;

        public int y;

        public POINT(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }
}
