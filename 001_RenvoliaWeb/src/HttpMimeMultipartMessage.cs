using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using Renvolia.Collections;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Memory;
using Renvolia.Serialization;
using System.Text;

namespace Renvolia.Web
{
	/// <summary>Message HTTP avec gestion du Content-Type multipart/related et multipart/form-data uniquement</summary>
	/// <remarks>Ce message possède une liste de sections (segments). Chaque section représente une partie du message.
	/// Pour chaque section, il est possible d'avoir un mime-type différent</remarks>
	[SuppressMessage("ReSharper", "ConvertToAutoProperty")]
	[DebuggerDisplay("Mime={m_mimeVersion}, RootID={m_rootId}, Boundary={m_boundary}")]
	public class HttpMimeMultipartMessage
	{

		private HttpHeader m_mimeVersion;

		private HttpHeader m_contentType;

		private byte[] m_body;

		private string m_rootId;

		/// <summary>
		/// ParseBody overwrites this with the boundary parameter of Content-Type, and keeps it when
		/// that parameter is absent.
		/// </summary>
		private string m_boundary = DefaultMimeBoundary;

		/// <summary>
		/// Kept in insertion order. The index returned by AddSection and AddFormData is the
		/// position in this list. Lookups by content id return the first match, so a duplicate id
		/// hides the sections after it.
		/// </summary>
		private readonly List<MimeSegment> m_segments = new List<MimeSegment>(2);

		internal HttpMimeMultipartMessage()
		{
		}

		/// <summary>
		/// Parses the body at once. Parsed sections point at this same array, so later changes to
		/// the caller's array change what the getters return.
		/// </summary>
		public HttpMimeMultipartMessage(byte[] body, HttpHeader contentType, HttpHeader mimeVersion)
		{
			Contract.NotNull(body, nameof(body));
			Contract.NotNull(contentType, nameof(contentType));
			Contract.NotNull(mimeVersion, nameof(mimeVersion));
			this.m_contentType = contentType;
			this.m_mimeVersion = mimeVersion;
			this.m_body = body;
			ParseBody();
		}

		/// <summary>Create a new multipart/related message</summary>
		/// <param name="rootId"></param>
		/// <param name="rootContentType"></param>
		/// <returns></returns>
		public static HttpMimeMultipartMessage CreateNewMultipartMessage(string rootId, string rootContentType)
		{
			string boundary = DefaultMimeBoundary;
			// rootId and rootContentType go between quotes exactly as given, with no escaping.
			// m_body stays null, so ToBytes builds the body from the added sections on its first
			// call.
			string contentType = "multipart/related; boundary=" + boundary + "; type=\"" + rootContentType + "\"; start=\"" + rootId + "\"";
			return new HttpMimeMultipartMessage
			{
				m_boundary = boundary,
				m_rootId = rootId,
				m_contentType = new HttpHeader("Content-Type", contentType),
				m_mimeVersion = new HttpHeader("MIME-Version", "1.0")
			};
		}

		/// <summary>Create a new multipart/form-data message</summary>
		/// <returns></returns>
		public static HttpMimeMultipartMessage CreateNewMultipartForm()
		{
			string boundary = DefaultMimeBoundary;
			string contentType = "multipart/form-data; boundary=" + boundary;
			return new HttpMimeMultipartMessage
			{
				m_boundary = boundary,
				m_contentType = new HttpHeader("Content-Type", contentType),
				m_mimeVersion = new HttpHeader("MIME-Version", "1.0")
			};
		}

		#region Parsing...

		/// <summary>
		/// CR LF, written after each section's content.
		/// </summary>
		private static readonly byte[] SingleCrLf = new byte[] { 13, 10 };

		private static readonly string DefaultMimeBoundary = "MIME_boundary";

		/// <summary>
		/// The blank line that ends a section's headers.
		/// </summary>
		private static readonly byte[] DoubleCrLf = new byte[] { 13, 10, 13, 10 };

		/// <summary>
		/// One section. Offset and Length locate it in a parsed body and are both zero for added
		/// sections. Body may be the whole message array, so the content is only the range
		/// BodyOffset to BodyOffset + BodyLength.
		/// </summary>
		[DebuggerDisplay("ContentId={" + nameof(ContentId) + "}, Total={" + nameof(Offset) + "}/{" + nameof(Length) + "}, Body={" + nameof(BodyOffset) + "}/{" + nameof(BodyLength) + "}, ContentType={" + nameof(ContentType) + "}")]
		private struct MimeSegment
		{
			public int Offset;
			public int Length;
			public byte[] Body;
			public int BodyOffset;
			public int BodyLength;
			public string ContentType;
			public string ContentId;
			public string ContentDisposition;
			public string ContentDescription;
			public string ContentTransferEncoding;
		}

		/// <summary>
		/// Builds m_segments from m_body, and any multipart/ subtype passes the first check,
		/// form-data included. A section starts at the CR LF after an opening delimiter and ends at
		/// the next delimiter, less the CR LF before it.
		/// </summary>
		private void ParseBody()
		{
			// "multipart/related; " should have been already checked by the caller

			if (!m_contentType.Value.StartsWith("multipart/", StringComparison.Ordinal)) throw new NotSupportedException("The Content-Type must start with multipart/related");
			// MIME-Version must be exactly "1.0".
			if (m_mimeVersion.Value != "1.0") throw new NotSupportedException("MIME-Version " + m_mimeVersion.Value + " is not supported");

			// extract the mime boundary and anchor
			m_boundary = m_contentType.GetToken("boundary") ?? DefaultMimeBoundary;
			// Null when Content-Type has no start parameter.
			m_rootId = m_contentType.GetToken("start");

			// A delimiter is "--" followed by the boundary, 15 bytes for the default one.
			byte[] boundary = Encoding.ASCII.GetBytes("--" + m_boundary);
			var positions = new List<int>();

			int bodyLimit = m_body.Length;
			int index = 0;
			while ((index = FindNext(m_body, boundary, index)) != -1)
			{
				// Two bytes after the delimiter are needed to tell an opening delimiter from the
				// closing one. With a 20-byte body and a 15-byte delimiter at index 4, 4 + 15 + 1
				// = 20 puts the second byte past the end, so scanning stops and the body ends at
				// index 4.
				if (index + boundary.Length + 1 >= m_body.Length)
				{ // boundary at the very end of the body, without any trailer
					bodyLimit = index;
					break;
				}
				// "--" right after the delimiter closes the message, and any bytes after it are
				// ignored.
				if (m_body[index + boundary.Length] == '-' && m_body[index + boundary.Length + 1] == '-')
				{ // last token
					bodyLimit = index;
					break;
				}
				else if (m_body[index + boundary.Length] == 13 && m_body[index + boundary.Length + 1] == 10)
				{ // has body and headers
					// The recorded position is that of the CR LF. Header reading therefore meets
					// an empty first line, and a section with no headers at all still matches the
					// double CR LF search.
					positions.Add(index + boundary.Length);
					index += boundary.Length + 2; // skip "--xxx\r\n"
				}
				else
				{
					// Delimiter text not followed by CR LF or "--" counts as content, and the
					// search resumes after it.
					index += boundary.Length;
				}
			}

			if (positions.Count == 0) positions.Add(0); // treat the whole body as one section
			for (int i = 0; i < positions.Count; i++)
			{
				MimeSegment section = new MimeSegment();

				int prevPos = positions[i];
				// positions[i + 1] lies just past the next delimiter, so subtracting its length
				// gives the delimiter's start. The last section runs to the closing delimiter or
				// to the end of the body.
				int nextPos = i < positions.Count - 1 ? (positions[i + 1] - boundary.Length) : bodyLimit;
				// The CR LF before a delimiter belongs to the delimiter, not to the content;
				// ComputeBody writes it back after each section.
				if (nextPos >= 2 && m_body[nextPos - 2] == 13 && m_body[nextPos - 1] == 10) nextPos -= 2;
				section.Offset = prevPos;
				section.Length = (nextPos - prevPos) + 1;
				section.Body = m_body;

				// The blank line must lie inside this section. One found further on belongs to a
				// later section, and then this section has no header block.
				int next = FindNext(m_body, DoubleCrLf, prevPos);
				if (next >= 0 && next + 4 <= nextPos)
				{
					section.BodyOffset = next + 4;
					section.BodyLength = nextPos - section.BodyOffset;

					// extract and trim headers...
					string contentId = null;
					string line;
					int ptr = section.Offset;
					// Reading stops at BodyOffset, so only this section's header lines are seen.
					while ((line = HttpParser.ReadNextLine(m_body, ref ptr, section.BodyOffset)) != null)
					{
						// Shorter lines, empty ones included, cannot hold any recognised name,
						// since the shortest is "Content-ID:" at 11 characters.
						if (line.Length <= 8) continue;
						if (line[0] == 'C' || line[0] == 'c')
						{
							// Names match case-insensitively, and each Substring length equals its
							// prefix, e.g. 26 for "Content-Transfer-Encoding:". A repeated header
							// keeps its last value.
							if (line.StartsWith("Content-ID:", StringComparison.OrdinalIgnoreCase))
								contentId = line.Substring(11).Trim();
							else if (line.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))
								section.ContentType = line.Substring(13).Trim();
							else if (line.StartsWith("Content-Transfer-Encoding:", StringComparison.OrdinalIgnoreCase))
								section.ContentTransferEncoding = line.Substring(26).Trim();
							else if (line.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase))
							{
								section.ContentDisposition = line.Substring(20).Trim();
							}
							else if (line.StartsWith("Content-Description:", StringComparison.OrdinalIgnoreCase))
								section.ContentDescription = line.Substring(20).Trim();
						}
					}
					// Only the first section falls back to the start parameter, which lets
					// GetRootBody find it when it has no Content-ID.
					if (contentId == null && i == 0) contentId = m_rootId;
					if (contentId == null)
					{
						// Without a usable name the id comes from a one-based counter, so the
						// third section becomes "part.3".
						int p = section.ContentDisposition != null ? section.ContentDisposition.IndexOf("name=", StringComparison.Ordinal) : -1;
						if (p >= 0)
						{
							string name = section.ContentDisposition.Remove(0, p + 6);
							name = name.IndexOf(';') > 0 ? name.Substring(0, name.IndexOf(';') - 1) : name.Substring(0, name.Length - 1);
							contentId = name;
						}
						else
							contentId = "part." + (i + 1);
					}
					section.ContentId = contentId;
				}
				else
				{
					// With no header block the whole range is content, clamped to the array so
					// BodyLength is never negative and never runs past the end.
					section.BodyOffset = section.Offset;
					section.BodyLength = Math.Max(0, Math.Min(section.Length, m_body.Length - section.Offset));
					section.ContentId = "part." + (i + 1);
				}

				m_segments.Add(section);
			}
		}

		/// <summary>
		/// Returns the first index at or after offset where match starts, or -1. An empty buffer or
		/// pattern, or an offset at or past the end, also gives -1, while a negative offset throws.
		/// </summary>
		private static int FindNext(byte[] buffer, byte[] match, int offset)
		{
			Contract.NotNull(buffer, nameof(buffer));
			Contract.NotNull(match, nameof(match));

			if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
			if (buffer.Length == 0 || match.Length == 0 || offset >= buffer.Length || buffer.Length < match.Length) return -1;

			byte first = match[0];
			for (int i = offset; i < buffer.Length; i++)
			{
				// Skips candidates too close to the end for the whole pattern to fit, so the inner
				// loop never reads past the buffer.
				if (buffer[i] != first || i + match.Length > buffer.Length) continue;

				bool found = true;
				for (int j = 1; j < match.Length; j++)
				{
					if (buffer[i + j] != match[j])
					{
						found = false;
						break;
					}
				}
				if (found) return i;
			}
			return -1;
		}

		#endregion

		#region Helpers...

		/// <summary>
		/// Ordinal equality; returns the first matching position, or -1.
		/// </summary>
		private int GetSectionIndex(string contentId)
		{
			int index = 0;
			foreach (var segment in m_segments)
			{
				if (segment.ContentId == contentId) return index;
				index++;
			}
			return -1;
		}

		/// <summary>
		/// Writes every section into a new m_body and ends with the closing delimiter. The size is
		/// only a starting capacity: 128 bytes plus the boundary for each section, and once more
		/// for the closing delimiter. Two sections with the default boundary give 3 * (128 + 13) =
		/// 423 bytes plus the content lengths, and the stream grows if that is short.
		/// </summary>
		private void ComputeBody()
		{
			// estimate the total size of the body, and allocate enough space
			int bodySize = (m_segments.Count+1) * (128 + m_boundary.Length);
			foreach (var segment in m_segments)
			{
				bodySize += segment.BodyLength;
			}
			bodySize = bodySize.AlignPowerOfTwo(4096);

			using (var ms = new MemoryStream(bodySize))
			{
				foreach (var segment in m_segments)
				{
					var header = new StringBuilder(192);
					header.Append("--").Append(m_boundary).Append("\r\n");
					// Headers whose value is null are left out, and Content-Type and
					// Content-Transfer-Encoding are also left out when empty. The empty line after
					// them ends the header block.
					if (segment.ContentDisposition != null) header.Append("Content-Disposition: ").Append(segment.ContentDisposition).Append("\r\n");
					if (!String.IsNullOrEmpty(segment.ContentType)) header.Append("Content-Type: ").Append(segment.ContentType).Append("\r\n");
					if (segment.ContentId != null) header.Append("Content-ID: ").Append(segment.ContentId).Append("\r\n");
					if (segment.ContentDescription != null) header.Append("Content-Description: ").Append(segment.ContentDescription).Append("\r\n");
					if (!String.IsNullOrEmpty(segment.ContentTransferEncoding)) header.Append("Content-Transfer-Encoding: ").Append(segment.ContentTransferEncoding).Append("\r\n");
					header.Append("\r\n");
					// Encoding.ASCII turns any non-ASCII character in a header value, such as an
					// accented file name, into '?'.
					var buffer = Encoding.ASCII.GetBytes(header.ToString());
					ms.Write(buffer, 0, buffer.Length);
					ms.Write(segment.Body, segment.BodyOffset, segment.BodyLength);
					// Separates the content from the next delimiter; the parser strips it again.
					ms.Write(SingleCrLf, 0, 2); // final CrLf
				}
				byte[] tail = Encoding.ASCII.GetBytes("--" + m_boundary + "--\r\n");
				ms.Write(tail, 0, tail.Length);
				m_body = ms.ToArray();
			}
		}
		#endregion

		#region Public Properties...

		/// <summary>Retourne le contenu complet de ce message</summary>
		/// <returns></returns>
		public byte[] ToBytes()
		{
			// The body is built only once. After that, and always for a parsed message, the stored
			// array is returned as it is, so sections added later are not part of it.
			if (m_body == null) ComputeBody();
			return m_body;
		}

		/// <summary>Référence de la section par défaut de ce message</summary>
		public string RootId => m_rootId;

		/// <summary>Chaîne de séparation entre chaque section du message</summary>
		public string Boundary => m_boundary;

		/// <summary>Nombre de sections</summary>
		public int Count => m_segments.Count;

		/// <summary>Valeur du Content-Type</summary>
		public HttpHeader ContentType => m_contentType;

		///<summary>Valeur du header MIME-Version</summary> 
		public HttpHeader MimeVersion => m_mimeVersion;

		/// <summary>Retourne le contenu de la section par défaut de ce message</summary>
		/// <returns></returns>
		/// <remarks>Si aucune section par défaut n'est présente, la fonction retourne la section d'index 0.</remarks>
		public byte[] GetRootBody()
		{
			return m_rootId != null ? GetSectionBody(m_rootId) : GetSectionBody(0);
		}

		/// <summary>Retourne le contenu d'une section de ce message</summary>
		/// <param name="contentId">Référence de la section recherchée</param>
		/// <returns>Contenu de la section, ou null si la référence ne correspond à aucune section</returns>
		public byte[] GetSectionBody(string contentId)
		{
			Contract.NotNull(contentId, nameof(contentId));

			int index = GetSectionIndex(contentId);
			if (index < 0) return null;
			return GetSectionBody(index);
		}

		/// <summary>Retourne le contenu d'une section de ce message</summary>
		/// <param name="sectionIndex">Index de la section recherchée. Peut être comprise entre 0 et Count-1 inclus</param>
		/// <returns>Contenu de la section</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">Si l'index est en dehors de l'intervalle [0, Count[</exception>
		/// <exception cref="System.NotSupportedException">Si la section est encodé dans un format inconnu</exception>
		public byte[] GetSectionBody(int sectionIndex)
		{
			// Only the lower bound is checked here; an index of Count or more makes the list
			// indexer throw ArgumentOutOfRangeException.
			if (sectionIndex < 0) throw new ArgumentOutOfRangeException(nameof(sectionIndex));
			var section = m_segments[sectionIndex];
			// Because of the copy, the caller can change the result without touching the message.
			var tmp = new byte[section.BodyLength];
			Array.Copy(section.Body, section.BodyOffset, tmp, 0, section.BodyLength);
			// The encoding name is compared case-sensitively, so only sections marked exactly
			// "base64" are decoded. Line breaks are removed before decoding.
			if (section.ContentTransferEncoding == "base64")
			{
				tmp = Convert.FromBase64String(Encoding.ASCII.GetString(tmp).Replace("\r\n", String.Empty));
			}
			return tmp;
		}

		/// <summary>Retourne le contenu de la section par défaut de ce message</summary>
		/// <returns></returns>
		/// <remarks>Si aucune section par défaut n'est présente, la fonction retourne la section d'index 0.</remarks>
		public Slice GetRootBuffer()
		{
			return GetSectionBuffer(m_rootId);
		}

		/// <summary>Retourne le contenu d'une section de ce message</summary>
		/// <param name="contentId">Référence de la section recherchée</param>
		/// <returns>Contenu de la section, ou null si la référence ne correspond à aucune section</returns>
		public Slice GetSectionBuffer(string contentId)
		{
			Contract.NotNull(contentId, nameof(contentId));

			int index = GetSectionIndex(contentId);
			if (index < 0) return Slice.Nil;
			return GetSectionBuffer(index);
		}

		/// <summary>Retourne le contenu d'une section de ce message</summary>
		/// <param name="sectionIndex">Index de la section recherchée. Peut être comprise entre 0 et Count-1 inclus</param>
		/// <returns>Contenu de la section</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">Si l'index est en dehors de l'intervalle [0, Count[</exception>
		/// <exception cref="System.NotSupportedException">Si la section est encodé dans un format inconnu</exception>
		public Slice GetSectionBuffer(int sectionIndex)
		{
			if (sectionIndex < 0) throw new ArgumentOutOfRangeException(nameof(sectionIndex));
			var section = m_segments[sectionIndex];
			Slice tmp = section.Body.AsSlice(section.BodyOffset, section.BodyLength);
			if (section.ContentTransferEncoding == "base64")
			{
				tmp = Base64Encoding.FromBase64String(Encoding.ASCII.GetString(tmp.Array, tmp.Offset, tmp.Count).Replace("\r\n", String.Empty)).AsSlice();
			}
			return tmp;
		}

		/// <summary>Retourne le contenu d'une section de ce message, décodé en Text UTF-8</summary>
		/// <param name="contentId">Référence de la section recherchée</param>
		/// <returns>Contenu de la section, ou null si la référence ne correspond à aucune section</returns>
		public string GetSectionText(string contentId)
		{
			Contract.NotNull(contentId, nameof(contentId));
			int index = GetSectionIndex(contentId);
			if (index < 0) return null;
			return GetSectionText(index);
		}

		/// <summary>Retourne le contenu d'une section de ce message, décodé en Text UTF-8</summary>
		/// <param name="sectionIndex">Index de la section recherchée. Peut être comprise entre 0 et Count-1 inclus</param>
		/// <returns>Contenu de la section</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">Si l'index est en dehors de l'intervalle [0, Count[</exception>
		/// <exception cref="System.NotSupportedException">Si la section est encodé dans un format inconnu</exception>
		public string GetSectionText(int sectionIndex)
		{
			if (sectionIndex < 0) throw new ArgumentOutOfRangeException(nameof(sectionIndex));
			var section = m_segments[sectionIndex];
			// The raw content is decoded as UTF-8 whatever the transfer encoding, so a base64
			// section yields its Base64 text.
			return Encoding.UTF8.GetString(section.Body, section.BodyOffset, section.BodyLength);
		}

		/// <summary>Retourne la référence d'une section de ce message</summary>
		/// <param name="sectionIndex">Index de la section recherchée. Peut être comprise entre 0 et Count-1 inclus</param>
		/// <returns></returns>
		/// <exception cref="System.ArgumentOutOfRangeException">Si l'index est en dehors de l'intervalle [0, Count[</exception>
		public string GetSectionContentId(int sectionIndex)
		{
			if (sectionIndex < 0) throw new ArgumentOutOfRangeException(nameof(sectionIndex));
			return m_segments[sectionIndex].ContentId;
		}

		/// <summary>Retourne la valeur du champ Content-Disposition d'une section de ce message</summary>
		/// <param name="sectionIndex">Index de la section recherchée. Peut être comprise entre 0 et Count-1 inclus</param>
		/// <returns></returns>
		/// <exception cref="System.ArgumentOutOfRangeException">Si l'index est en dehors de l'intervalle [0, Count[</exception>
		public string GetSectionContentDisposition(int sectionIndex)
		{
			if (sectionIndex < 0) throw new ArgumentOutOfRangeException(nameof(sectionIndex));
			return m_segments[sectionIndex].ContentDisposition;
		}

		/// <summary>Retourne la valeur du champ Content-Type d'une section de ce message</summary>
		/// <param name="sectionIndex">Index de la section recherchée. Peut être comprise entre 0 et Count-1 inclus</param>
		/// <returns></returns>
		/// <exception cref="System.ArgumentOutOfRangeException">Si l'index est en dehors de l'intervalle [0, Count[</exception>
		public string GetSectionContentType(int sectionIndex)
		{
			if (sectionIndex < 0) throw new ArgumentOutOfRangeException(nameof(sectionIndex));
			return m_segments[sectionIndex].ContentType;
		}

		/// <summary>Retourne la référence associée à une section de ce message</summary>
		/// <param name="sectionIndex">Index de la section recherchée. Peut être comprise entre 0 et Count-1 inclus</param>
		/// <returns>Valeur du champ Content-ID, s'il existe, ou la valeur du paramètre name dans le champ Content-Disposition, sinon</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">Si l'index est en dehors de l'intervalle [0, Count[</exception>
		public string GetSectionName(int sectionIndex)
		{
			if (sectionIndex < 0) throw new ArgumentOutOfRangeException(nameof(sectionIndex));

			return m_segments[sectionIndex].ContentId;
		}

		/// <summary>Retourne les identifiants / noms de toutes les sections de ce messages</summary>
		/// <returns></returns>
		public string[] GetSectionNames()
		{
			return m_segments.ToArray(segment => segment.ContentId);
		}

		/// <summary>Recherche dans les sections de ce messages un attachment ayant un nom de fichier donné</summary>
		/// <param name="fileName">Nom recherché</param>
		/// <returns>Id de la première section ayant ce nom de fichier; ou NULL.</returns>
		public string GetFileNameId(string fileName)
		{
			Contract.NotNull(fileName, nameof(fileName));

			foreach (var section in m_segments)
			{
				// Matches the Content-Description header, which AddSection sets to the file name,
				// using ordinal comparison.
				if (section.ContentDescription == fileName) return section.ContentId;
			}

			return null;
		}

		#endregion

		/// <summary>Ajoute une section de type binaire à ce message</summary>
		/// <param name="contentId">Référence de la nouvelle section</param>
		/// <param name="fileName">Nom de fichier, ou NULL</param>
		/// <param name="contentType">Content-Type associé à cette section, ou null s'il n'y en a pas</param>
		/// <param name="body">Contenu binaire de la section à ajouter</param>
		/// <param name="isBase64">Si true, le contenu de cette section sera encodé en Base64. Sinon il sera en binaire brut</param>
		/// <returns>Index de la section ajoutée. Ces indices sont contigues et démarrent à 0, dans l'ordre d'ajout des sections.</returns>
		/// <exception cref="System.ArgumentNullException">Si l'un des arguments 'contentId' ou 'body' est null</exception>
		public int AddSection(string contentId, string fileName, string contentType, byte[] body, bool isBase64)
		{
			Contract.NotNull(contentId, nameof(contentId));
			Contract.NotNull(body, nameof(body));

			return AddSection(contentId, fileName, contentType, body.AsSlice(), isBase64);
		}

		/// <summary>Ajoute une section de type binaire à ce message</summary>
		/// <param name="contentId">Référence de la nouvelle section</param>
		/// <param name="fileName">Nom de fichier, ou NULL</param>
		/// <param name="contentType">Content-Type associé à cette section, ou null s'il n'y en a pas</param>
		/// <param name="body">Contenu binaire de la section à ajouter</param>
		/// <param name="isBase64">Si true, le contenu de cette section sera encodé en Base64. Sinon il sera en binaire brut</param>
		/// <returns>Index de la section ajoutée. Ces indices sont contigues et démarrent à 0, dans l'ordre d'ajout des sections.</returns>
		/// <exception cref="System.ArgumentNullException">Si l'un des arguments 'contentId' ou 'body' est null</exception>
		public int AddSection(string contentId, string fileName, string contentType, Slice body, bool isBase64)
		{
			Contract.NotNull(contentId, nameof(contentId));

			MimeSegment section = new MimeSegment();
			section.ContentId = contentId;
			section.ContentType = contentType;
			if (fileName != null)
			{
				section.ContentDescription = fileName;
				// size is the byte count before any Base64 encoding.
				section.ContentDisposition = String.Format(CultureInfo.InvariantCulture, "attachment; filename=\"{0}\"; size={1}", fileName, body.Count);
			}

			if (isBase64)
			{
				section.ContentTransferEncoding = "base64";
				// The Base64 text is a single line followed by CR LF. From here on, body refers to
				// this new array instead of the caller's data.
				body = Encoding.ASCII.GetBytes(Convert.ToBase64String(body.Array, body.Offset, body.Count) + "\r\n").AsSlice();
			}
			else
			{
				// Content that is not Base64-encoded is always labelled 8bit.
				section.ContentTransferEncoding = "8bit";
			}
			// A zero Offset and Length mark a section that did not come from a parsed body.
			section.Offset = 0;
			section.Length = 0;
			section.Body = body.Array;
			section.BodyOffset = body.Offset;
			section.BodyLength = body.Count;

			int index = m_segments.Count;
			m_segments.Add(section);
			return index;
		}

		/// <summary>Ajoute une section de type binaire à ce message</summary>
		/// <param name="contentType">Content-Type associé à cette section, ou null s'il n'y en a pas</param>
		/// <param name="body">Contenu binaire de la section à ajouter</param>
		/// <param name="isBase64">Si true, le contenu de cette section sera encodé en Base64. Sinon il sera en binaire brut</param>
		/// <param name="fileName">Optionnel. Nom du fichier de form téléchargé (vides ou non signifiant par défaut)</param>
		/// <param name="name">Optionnel. Nom du Part de form téléchargé (equiv/ id ou control name du form file</param>
		/// <returns>Index de la section ajoutée. Ces indices sont contigues et démarrent à 0, dans l'ordre d'ajout des sections.</returns>
		/// <exception cref="System.ArgumentNullException">Si l'un des arguments 'contentId' ou 'body' est null</exception>
		public int AddFormData(string contentType, byte[] body, bool isBase64, string fileName = null, string name = null)
		{
			Contract.NotNull(body, nameof(body));

			return AddFormData(contentType, body.AsSlice(), isBase64, fileName, name);
		}

		/// <summary>Ajoute une section de type binaire à ce message</summary>
		/// <param name="contentType">Content-Type associé à cette section, ou null s'il n'y en a pas</param>
		/// <param name="body">Contenu binaire de la section à ajouter</param>
		/// <param name="isBase64">Si true, le contenu de cette section sera encodé en Base64. Sinon il sera en binaire brut</param>
		/// <param name="fileName">Optionnel. Nom du fichier de form téléchargé (vides ou non signifiant par défaut)</param>
		/// <param name="name">Optionnel. Nom du Part de form téléchargé (equiv/ id ou control name du form file</param>
		/// <returns>Index de la section ajoutée. Ces indices sont contigues et démarrent à 0, dans l'ordre d'ajout des sections.</returns>
		/// <exception cref="System.ArgumentNullException">Si l'un des arguments 'contentId' ou 'body' est null</exception>
		public int AddFormData(string contentType, Slice body, bool isBase64, string fileName = null, string name = null)
		{
			MimeSegment section = new MimeSegment();
			if (!String.IsNullOrEmpty(contentType))
				section.ContentType = contentType;
			// size is the byte count before any Base64 encoding.
			section.ContentDisposition = String.Format(CultureInfo.InvariantCulture, "form-data; size={0}", body.Count);
			if (name != null) section.ContentDisposition += "; name=\"" + name + "\"";
			// Only the last path component is sent, so "C:\temp\a.txt" becomes "a.txt".
			if (fileName != null) section.ContentDisposition += "; filename=\"" + Path.GetFileName(fileName) + "\"";

			if (isBase64)
			{
				section.ContentTransferEncoding = "base64";
				body = Encoding.ASCII.GetBytes(Convert.ToBase64String(body.Array, body.Offset, body.Count) + "\r\n").AsSlice();
			}
			else
			{
				section.ContentTransferEncoding = "8bit";
			}
			section.Offset = 0;
			section.Length = 0;
			section.Body = body.Array;
			section.BodyOffset = body.Offset;
			section.BodyLength = body.Count;

			int index = m_segments.Count;
			m_segments.Add(section);
			return index;
		}

		public static string MakeSectionId(string prefix, int index, string host)
		{
			// The index is padded to at least four digits: prefix "part", index 7 and host "h"
			// give "part.0007@h".
			return prefix + "." + index.ToString("D04", CultureInfo.InvariantCulture) + "@" + host;
		}
	}
}
