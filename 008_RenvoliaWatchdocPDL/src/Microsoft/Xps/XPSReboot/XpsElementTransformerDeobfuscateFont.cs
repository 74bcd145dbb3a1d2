using System;
using System.IO;
using System.Collections.Generic;


namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    public class XpsElementTransformerDeobfuscateFont : IXpsTransformationElementClassifierRule, IXpsElementTransformationStreamBased
    {
        #region IXpsTransformationElementClassifierRule

        public IEnumerable<Type> EnumerateXpsElementTypesConcerned()
        {
            yield return typeof (XpsResourceFont);
        }


        /// <summary>
        /// Fonts are only rewritten here, never removed.
        /// </summary>
        public bool NeedToDelete(XpsStructuralElement xpsElement, XpsTransformationParams transformationParams)
        {
            return false;
        }


        public bool NeedToModify(XpsStructuralElement xpsElement, XpsTransformationParams transformationParams)
        {
            if (!transformationParams.FontDeobfuscation.GetValueOrDefault(false))
            {
                return false;
            }

            if (xpsElement is XpsResourceFont)
            {
                return true;
            }

            return false;
        }


        public IXpsElementTransformation Transformation
        {
            get { return this; }
        }

        #endregion

        #region IXpsElementTransformation

        public bool IsDOMBased
        {
            get { return false; }
        }

        public bool IsStreamBased
        {
            get { return true; }
        }

        public Stream Transform(XpsStructuralElement xpsStructuralElement, XpsTransformationParams transformationParams,
            Stream input)
        {
            if (xpsStructuralElement is XpsResourceFont)
            {
                var xpsFont = (XpsResourceFont) xpsStructuralElement;
                // Each font gets its own key, because the GUID comes from that font element; the
                // input stream becomes the wrapper's inner stream.
                return new DeobfuscateFontStream(input, xpsFont.Id);
            }

            // Else: nothing to do
            return input;
        }

        #endregion

        #region DeobfuscateFontStream


        private class DeobfuscateFontStream : System.IO.Stream
        {
            private readonly System.IO.Stream m_innerStream;
            private readonly System.Guid m_id;
            /// <summary>
            /// Only bytes 0 to 31 of the font data are altered: two 16-byte halves, each combined
            /// with the same 16 GUID bytes.
            /// </summary>
            private const int FontDeobfuscationTotalBytesObfuscated = 32;


            public DeobfuscateFontStream(System.IO.Stream innerStream, System.Guid id)
            {
                m_innerStream = innerStream;
                m_id = id;
            }

            public override bool CanRead
            {
                get { return m_innerStream.CanRead; }
            }

            public override bool CanSeek
            {
                get { return m_innerStream.CanSeek; }
            }

            public override bool CanWrite
            {
                get { return m_innerStream.CanWrite; }
            }

            public override long Length
            {
                get { return m_innerStream.Length; }
            }

            public override long Position
            {
                get { return m_innerStream.Position; }
                set { m_innerStream.Position = value; }
            }


            public override void Flush()
            {
                m_innerStream.Flush();
            }

            public override long Seek(long offset, System.IO.SeekOrigin origin)
            {
                return m_innerStream.Seek(offset, origin);
            }

            public override void SetLength(long value)
            {
                m_innerStream.SetLength(value);
            }

            /// <summary>
            /// Writes pass through untouched; the XOR acts on the read path only.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                m_innerStream.Write(buffer, offset, count);
            }


            public override int Read(byte[] buffer, int offset, int count)
            {
                // The inner read runs first, so the XOR acts on the bytes just delivered into the
                // buffer.
                int result = m_innerStream.Read(buffer, offset, count);

                // The XOR is applied on every read placed at buffer offset 0 with room for at
                // least 32 bytes, and it touches buffer[0..31]. A caller reading in chunks smaller
                // than 32 bytes gets the bytes unchanged.
                if ((offset == 0) && (count >= FontDeobfuscationTotalBytesObfuscated))
                {
                    // Guid.ToByteArray returns 16 bytes, so the mapping entries 0 to 15 are all
                    // valid indexes.
                    byte[] guidAsByteArray = m_id.ToByteArray();

                    for (int i = 0; i < 16; ++i)
                    {
                        // Example: for i = 0 the mapping gives 15, so buffer[0] and buffer[16] are
                        // both XORed with GUID byte 15. For i = 8 the mapping gives 6, so
                        // buffer[8] and buffer[24] use GUID byte 6.
                        buffer[i] = (byte) (buffer[i] ^ guidAsByteArray[FontDeobfuscationMapping[i]]);
                        buffer[(16 + i)] = (byte) (buffer[(16 + i)] ^ guidAsByteArray[FontDeobfuscationMapping[i]]);
                    }
                }

                return result;
            }


            /// <summary>
            /// For each position in a 16-byte half, gives the GUID byte index to XOR with; every
            /// index from 0 to 15 appears exactly once.
            /// </summary>
            private static readonly int[] FontDeobfuscationMapping = {15, 14, 13, 12, 11, 10, 9, 8, 6, 7, 4, 5, 0, 1, 2, 3};
        }


        #endregion
    }
}
