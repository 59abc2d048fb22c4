/*
 * Holds the images of one icon as a list, built empty, from a single image, or from the first
 * entry that a shared static reader parses out of a file stream.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JallaBex.UI.Icons
{
    public class Icon : List<IconImage>
    {
        private static readonly IReader reader = new IconResourceReader();

        public Icon()
        {
        }

        public Icon(IconImage image)
        {
            Add(image);
        }

        public Icon(FileStream stream)
        {
            if (!reader.CanRead(stream))
            {
                throw new Exception("Invalid file format!");
            }

            Clear();

            IconLibrary library = reader.Read(stream);
            // An empty library leaves the list empty rather than throwing.
            if (library.Count < 1)
            {
                return;
            }

            AddRange(library[0]);
        }
    }
}
