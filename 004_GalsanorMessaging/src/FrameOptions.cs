/*
 * Per-frame flag byte carried in the header's options field.
 */
using System;

namespace Galsanor.Messaging {
	[Flags]
	public enum FrameOptions : byte {
		None = 0,
		Gzip = 1
	}
}
