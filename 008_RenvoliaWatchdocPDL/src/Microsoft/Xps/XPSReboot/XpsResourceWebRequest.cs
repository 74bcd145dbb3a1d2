using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using Renvolia.Collections;
using Renvolia.Diagnostics;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    /// <summary>
    /// Cette classe permet de servir la request pour les fichiers dbrids dans le zip
    /// </summary>
    class XpsResourceWebRequest : WebRequest
    {
        private readonly Uri m_uri;

        /// <summary>
        /// Enregistrements des prefixes wdm et wdf
        /// </summary>
        public static void RegisterPrefixes()
        {
            // RegisterPrefix is process-wide. The renderer factory calls this from its static
            // constructor, before any renderer is created.
            RegisterPrefix("wdf://", new XpsResourceWebRequestCreator());
            RegisterPrefix("wdm://", new XpsResourceWebRequestCreator());
        }

        public XpsResourceWebRequest(Uri uri)
        {
            m_uri = uri;
        }

        /// <summary>
        /// Each call builds a new response, which reads or transforms the content right away.
        /// </summary>
        public override WebResponse GetResponse()
        {
            return new XpsResourceWebResponse(m_uri);
        }

        class XpsResourceWebRequestCreator : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                return new XpsResourceWebRequest(uri);
            }
        }
    }

    internal class XpsResourceWebResponse : WebResponse
    {
        private readonly Uri m_uri;
        private Stream m_stream;

        public XpsResourceWebResponse(Uri uri)
        {
            m_uri = uri;

            // A scheme other than the two registered ones leaves m_stream and filename null, so
            // GetExtension(null) gives null and the content type falls to the XAML default.
            var scheme = uri.Scheme + "://";
            string filename = null;

            switch (scheme)
            {
                case "wdf://":
                    m_stream = FromFile(uri, out filename);
                    break;
                
                case "wdm://":
                    m_stream = FromMemory(uri, out filename);
                    break;                    
            }

            ContentType = GetContentTypeFromFilename(filename);
        }

        private static Stream FromFile(Uri uri, out string filename)
        {
            var uriText = uri.ToString().Substring("wdf://".Length + 1); // On prend aussi le caractre /
            uriText = uriText.Replace('/', '\\');

            var file = new FileInfo(uriText);
            filename = file.Name;

            using (var stream = new FileStream(file.FullName, FileMode.Open, FileSystemRights.Read, FileShare.Read, 4096, FileOptions.RandomAccess))
            {
                // The pooled buffer may be larger than the file, so the byte count comes from the
                // memory stream's position after the copy, and the segment covers only those
                // bytes.
                var newBuffer = XpsBufferManager.Take(stream.Length);

                long sizeOfBuffer;
                ByteBufferSegment segmentContent;

                using (var memoryStreamExtractor = new MemoryStream(newBuffer.Bytes, true))
                {
                    stream.CopyTo(memoryStreamExtractor);
                    sizeOfBuffer = memoryStreamExtractor.Position;
                }

                segmentContent = new ByteBufferSegment(newBuffer, 0, Convert.ToInt32(sizeOfBuffer));

                // On renvoit un stream au format MemoryStreamWDBuffer pour pouvoir rutiliser le stream de faon trs trs performante en ddiant le buffer utilis spcifiquement pour ce stream
                return new MemoryStreamFromByteBufferSegment(segmentContent, true, false);
            }

        }

        private static Stream FromMemory(Uri uri, out string filename)
        {
            // Expected form is "<package Guid>/<part name>". The split at the first '/' keeps the
            // leading slash on the part name, so "G/Resources/a.dict" gives "G" and
            // "/Resources/a.dict". With no '/', IndexOf returns -1 and Substring throws.
            var uriText = uri.ToString().Substring("wdm://".Length + 1); // On prend aussi le caractre /

            //Dcomposition de la rfrence OM.
            var elementPosition = uriText.IndexOf('/');
            var ownerPackageId = uriText.Substring(0, elementPosition);
            var partName = uriText.Substring(elementPosition);

            //Rcupration du package (et donc du document) en fonction de l'id de package
            Guid ownerGuid;

            // The memory renderer registers its package only while transforming a page, so wdm
            // requests resolve only during that window.
            if (Guid.TryParse(ownerPackageId, out ownerGuid) && XpsPackageStore.TryGet(ownerGuid, out var xpsPackage))
            {

                if (xpsPackage.XpsDocument.TryGet<XpsStructuralElement>(partName, null, out var xpsElement))
                {
                    filename = Path.GetFileName(partName);

                    var xpsTransformationParams = XpsTransformationParams.ForXAMLLoading(xpsPackage, XpsRessourceRewriter.RessourceRewritingModes.Memory);

                    var elementClassifier = new XpsTransformationElementClassifier();
                    var xpsTransformationClassifierResult = elementClassifier.Classify(xpsElement, xpsTransformationParams);

                    var xpsTransformer = new XpsTransformer();
                    var stream = xpsTransformer.Transform(xpsTransformationClassifierResult, xpsTransformationParams);

                    //On nettoie toutes les ressources affetcs par le process
                    xpsTransformationParams.RessourceRewriting = XpsRessourceRewriter.RessourceRewritingModes.Undo;
                    // This second pass runs in Undo mode on the same classifier result and its
                    // return value is discarded. Only the stream from the first pass is served.
                    xpsTransformer.Transform(xpsTransformationClassifierResult, xpsTransformationParams);

                    //On enregistre le flux correspondant  l'lment XPS
                    if (XpsStreamContentDumper.IsEnabled)
                    {
                        // Dump rewinds the stream to position 0 after copying it, so the response
                        // still serves it from the start.
                        XpsStreamContentDumper.Dump(xpsElement, stream);
                    }

                    return stream;
                }
            }

            // An unknown Guid, unregistered package or missing part yields an empty stream and a
            // null file name, which gives the XAML content type.
            filename = null;
            return new MemoryStream();
        }

        private static string GetContentTypeFromFilename(string filename)
        {
            // Matching is case-sensitive on the exact extension, so ".JPG" or ".jpeg" fall to the
            // XAML default.
            switch (Path.GetExtension(filename))
            {
                case ".jpg":
                    return XpsContentTypes.KnownValues.ImageJpeg;

                case ".png":
                    return XpsContentTypes.KnownValues.ImagePng;

                case ".tif":
                    return XpsContentTypes.KnownValues.ImageTiff;

                case ".icc":
                    return XpsContentTypes.KnownValues.IccColorProfile;

                case ".dict":
                default:
                    return "application/xaml+xml";
            }
        }

        public override string ContentType
        {
            get;
            set;
        }
        public override Stream GetResponseStream()
        {
            // Returns the same stream object on every call, so reads by one caller move the
            // position for the next.
            return m_stream;
        }

        public override void Close()
        {
            // After Close the stream is null, so a second Close only calls the base method and
            // GetResponseStream then returns null.
            if (m_stream != null)
            {
                m_stream.Dispose();
            }

            m_stream = null;
            base.Close();
        }
    }
}
