/*
 * Checks a zipped update package in layers. The outer archive is extracted to a new temp folder
 * and its update.cat is checked with WHQLVerifier. Then the kernel and web archives inside it are
 * each extracted and their catalogs checked the same way. The first missing file or failed check
 * is returned at once. Otherwise the web check's result is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renvolia.Diagnostics;
using Renvolia.IO.Compression;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.Update
{
	public class UpdateVerifier
	{
		public static VerifierResult CheckUpdate(string updatePath)
		{

			// A missing package reports its own path as the missing file.
			if (!File.Exists(updatePath))
			{
				return new VerifierResult() { IsValid = false, MissingFiles = new List<string> { updatePath } };
			}
			// The Guid in the folder name keeps each run's extraction apart from the others.
			var tempPath = Path.Combine(Path.GetTempPath(), String.Format("tmp{0}", Guid.NewGuid()));
			var tempUpdate = Path.Combine(tempPath, "updateFolder");

			using (var fs = File.OpenRead(updatePath))
			{
				ZipHelpers.Unzip(fs,tempUpdate); 
			}

			string updateCat = Path.Combine(tempUpdate, "update.cat");
			if (!File.Exists(updateCat))
			{
				return new VerifierResult() { IsValid = false, MissingFiles = new List<string> { "update.cat" } };
			}

			// updateCat is already an absolute path, so Path.Combine returns it unchanged.
			var updateCheck = WHQLVerifier.CheckDriver("update", Path.Combine(tempUpdate, updateCat), true);

			// The failing check result is passed back to the caller unchanged.
			if (!updateCheck.IsSigned || !updateCheck.IsValid) //Update.cat isn't properly signed
			{
				return updateCheck;
			}

			// First throws InvalidOperationException when no kernel*.zip exists in the update
			// folder.
			var kernelZip = Directory.EnumerateFiles(tempUpdate, "kernel*.zip").First();
			var tempKernel = Path.Combine(tempPath, "kernelFolder");


			// The web zip is looked up before the kernel is checked, so a missing web*.zip throws
			// even when the kernel catalog would fail.
			var webZip = Directory.EnumerateFiles(tempUpdate, "web*.zip").First();
			var tempWebFolder = Path.Combine(tempPath, "webFolder");

			using (var fs = File.OpenRead(kernelZip))
			{
				ZipHelpers.Unzip(fs, tempKernel);
			}
			string kernelCat = Path.Combine(tempKernel, "kernel.cat");
			if (!File.Exists(kernelCat))
			{
				return new VerifierResult() { IsValid = false, MissingFiles = new List<string> { "kernel.cat" } };
			}

			var kernelCheck = WHQLVerifier.CheckDriver("kernel", Path.Combine(tempKernel, kernelCat), true);

			if (!kernelCheck.IsSigned || !kernelCheck.IsValid)
			{
				return kernelCheck;
			}

			using (var fs = File.OpenRead(webZip))
			{
				ZipHelpers.Unzip(fs, tempWebFolder);
			}
			string webCat = Path.Combine(tempWebFolder, "web.cat");
			if (!File.Exists(webCat))
			{
				return new VerifierResult() { IsValid = false, MissingFiles = new List<string> { "web.cat" } };
			}

			var webCheck = WHQLVerifier.CheckDriver("web", Path.Combine(tempWebFolder, webCat), true);

			// Reaching this line means the update and kernel catalogs passed, so the web check
			// decides the outcome.
			return webCheck;


		}

		private static readonly SiouxSink Sioux = new SiouxSink("Update", "UpdateVerifier");

	}
}
