/*
 * Base of parsed content elements: each carries a document mode, a list of attached properties and
 * a content number. It can serialize itself through an XmlWriter into a pooled byte buffer that is
 * handed back as a stream over only the bytes written.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;

using Renvolia.Collections;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    public abstract class XpsContentElement : IXpsElementDataSerializer
    {
        private readonly List<XpsAttachedProperty> m_attachedProperties = new List<XpsAttachedProperty>();


        /// <summary>
        /// Explicit interface entry point that forwards to the protected Serialize each subclass
        /// implements.
        /// </summary>
        void IXpsElementDataSerializer.Serialize(IXpsSerializer xpsSerialiser)
        {
            Serialize(xpsSerialiser);
        }

        protected abstract void Serialize(IXpsSerializer xpsSerializer);


        public XpsDocumentMode DocumentMode { get; set; }

        public List<XpsAttachedProperty> AttachedProperties
        {
            get { return m_attachedProperties; }
        }

        public abstract int ContentNumber { get; }


        /// <summary>
        /// The buffer size is 1.5 times bufferSize, rounded by Convert.ToUInt32 (bufferSize 3 gives
        /// 4.5, rounded to even, so 4). The MemoryStream over that buffer cannot grow, so larger
        /// output throws.
        /// </summary>
        public Stream GetStream(uint bufferSize)
        {
            var xmlWriterSettings = new XmlWriterSettings
            {
                Indent = false,
                Encoding = System.Text.Encoding.UTF8
            };

            var nbOfMB = System.Convert.ToUInt32(bufferSize*1.5);
            var byteBuffer = XpsBufferManager.Take(nbOfMB);
            var position = 0L;

            using (var internalMemoryStream = new MemoryStream(byteBuffer.Bytes, true))
            {
                using (var xmlWriter = XmlWriter.Create(internalMemoryStream))
                {
                    var xpsSerialiser = new XpsSerializer(xmlWriter);
                    xpsSerialiser.Serialize(this);
                }

                // Read only after the XmlWriter is disposed, because disposal flushes its pending
                // output into the stream.
                position = internalMemoryStream.Position;
            }

            var byteBufferSegment = new ByteBufferSegment(byteBuffer, 0, System.Convert.ToInt32(position));

            return new MemoryStreamFromByteBufferSegment(byteBufferSegment, true, true);
        }

        /// <summary>
        /// True only for non-empty names containing a dot, e.g. "Canvas.Clip"; "Fill", null and ""
        /// give false.
        /// </summary>
        protected static bool IsAttachedProperty(string name)
        {
            return !string.IsNullOrEmpty(name) && name.Contains(".");
        }
    }
}
