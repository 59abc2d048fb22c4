using System.Collections.Generic;

namespace LORRIVEX.Framework.CommunicationInterfaces.Services.Interfaces
{
	/// <summary>
	/// Helper class for byte array searches.
	/// </summary>
	internal static class FramingHelper
	{
		/// <summary>
		/// Finds a pattern within a larger array.
		/// </summary>
		/// <param name="self">Haystack to search in.</param>
		/// <param name="compare">Pattern to search for.</param>
		/// <param name="startIndex">Index where pattern first appears.</param>
		/// <returns>True if pattern was found. False otherwise.</returns>
		public static bool Locate(IList<byte> self, byte[] compare, out int startIndex)
		{
			// Returns the first match only; startIndex stays -1 when nothing is found or the
			// inputs are empty.
			bool result = false;
			startIndex = -1;

			if (!IsEmptyLocate(self, compare))
			{
				// Positions where the pattern cannot fit are rejected by IsMatch, so the loop
				// needs no tighter bound. Example: pattern [0x0D,0x0A] in [0x41,0x0D,0x0A] gives
				// startIndex 1.
				for (int i = 0; i < self.Count; i++)
				{
					if (IsMatch(self, i, compare))
					{
						startIndex = i;
						result = true;
						break;
					}
				}
			}

			return result;
		}


		/// <summary>
		/// Checks if there a pattern match within given array.
		/// </summary>
		/// <param name="array">Haystack to search in.</param>
		/// <param name="position">Index for search to start at.</param>
		/// <param name="candidate">Pattern to search for.</param>
		/// <returns>True if haystack contains pattern. False otherwise.</returns>
		public static bool IsMatch(IList<byte> array, int position, byte[] candidate)
		{
			bool bFound = true;

			// A pattern longer than the remaining bytes cannot match; this also keeps position + i
			// inside the list. An empty candidate always matches.
			if (candidate.Length > (array.Count - position))
			{
				bFound = false;
			}
			else
			{
				for (int i = 0; i < candidate.Length; i++)
				{
					if (array[position + i] != candidate[i])
					{
						bFound = false;
						break;
					}
				}
			}

			return bFound;
		}

		/// <summary>
		/// Used to check if Locate method arguments are invalid/empty.
		/// </summary>
		/// <param name="array">Haystack to search in.</param>
		/// <param name="candidate">Pattern to search for.</param>
		/// <returns>True if either array is null/empty, candidate is null/empty, or entire pattern can't fit in array.
		/// Else returns false.</returns>
		public static bool IsEmptyLocate(IList<byte> array, byte[] candidate)
		{
			// Null checks come first so Count and Length are never read on null.
			return array == null || candidate == null || array.Count == 0 || candidate.Length == 0 || candidate.Length > array.Count;
		}
	}
}
