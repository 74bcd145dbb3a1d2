namespace Renvolia.Monitoring.PdfConverter
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using Microsoft.Win32;

	[SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands")]
	public static class ThreadPoolHelper
    {
		/// <summary>True s'il y a un bug dans ThreadPool qui fait que les tasks continuations sont exécutées de façon synchrone par Task.ContinueWith depuis l'extérieur du ThreadPool</summary>
		public static readonly bool HasTaskContinuationBug = DetectTaskContinuationBug();

		/// <summary>Retourne true si une version de .NET corrompue empêche le Thread Pool de boucler sur ses taches</summary>
		private static bool DetectTaskContinuationBug()
		{
			// This reads the 32-bit registry view. A missing key, a missing or non-integer Release
			// value, or a value below 394747 all count as having the bug.
			using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
			{
				object? value = key?.GetValue("Release");
				// - ceux qui ont la clé et valent en dessous de 394747 ont comme KB2468871 d'intallé
				// - ceux qui ont la clé et valent au dessus de 394747 ont migré sur Win8+/.NET 4.6 et sont out
				// - ceux qui n'ont pas de clé n'ont pas KB2468871 installé
				return value == null || !(value is int) || (int)value < 394747;
			}
		}

		/// <summary>Effectue un appel callback de façon asynchrone (avec ou sans workaround selon l'OS installé)</summary>
		/// <remarks>Si le thread pool a un bug (i.e. .NET 4.0), l'appel est différé sur un thread du pool pour ne pas bloquer .NET</remarks>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void ExecuteAsynchronously<T1, T2>(Action<T1, T2> callback, T1 arg1, T2 arg2)
		{
			// The flag is computed once when the type is first used and never changes for the
			// process lifetime.
			if (HasTaskContinuationBug)
			{ // attention, il y a un bug dans .NET 4: continuer une task en attente sur un thread NON-pool le lance de manière synchrone si la task précédente était finie!
				DeferOnThreadPool(callback, arg1, arg2);
			}
			else
			{
				callback(arg1, arg2);
			}
		}

		/// <summary>Exécuter un appel callback en différant son exécution sur un thread du ThreadPool</summary>
		public static void DeferOnThreadPool<T1, T2>(Action<T1, T2> callback, T1 arg1, T2 arg2)
		{
			// The callback and both arguments travel as one tuple, because the pool callback takes
			// a single state object.
			ThreadPool.UnsafeQueueUserWorkItem((state) =>
			{
				var (worker, a1, a2) = ((Action<T1, T2>, T1, T2))state;
				worker(a1, a2);
			}, (callback, arg1, arg2));
		}

	}

}
