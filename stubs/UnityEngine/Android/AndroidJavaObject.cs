// Stand-in for Unity's AndroidJavaObject: a handle on a Java object. This desktop run has no device, so it holds nothing.
using System;

namespace UnityEngine
{
	public class AndroidJavaObject : IDisposable
	{
		public void Dispose()
		{
		}
	}
}
