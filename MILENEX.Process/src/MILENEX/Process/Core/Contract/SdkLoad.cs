/*
 * Declares a contract that exposes a settable Guid file identifier.
 */
using System;

namespace MILENEX.Process.Core.Contract {
	public interface SdkLoad {
		
		System.Guid FileId { get; set; }
		
	}

}
