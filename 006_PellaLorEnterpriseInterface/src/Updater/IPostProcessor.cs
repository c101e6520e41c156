/*
 * Disposable step exposing one parameterless Run method with no return value.
 */
using System;

namespace PellaLor.Enterprise.Interface.Updater
{
	public interface IPostProcessor : IDisposable
	{
		void Run();
	}
}
