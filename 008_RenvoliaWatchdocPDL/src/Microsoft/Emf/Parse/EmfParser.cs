using System.Collections.Generic;

using Renvolia.IO;

namespace Renvolia.Watchdoc.PDL.Microsoft.Emf.Parse
{
	/// <summary>Reads the records of one enhanced metafile, up to its EOF record</summary>
	public abstract class EmfParser
	{
		/// <summary>Types of the records that are decoded and handed on; null for all. The others are passed over.</summary>
		private HashSet<EMRTYPE> m_types;

		protected void SetDiscardedTypes(EMRTYPE[] types)
		{
			m_types = new HashSet<EMRTYPE>(types);
		}

		public virtual bool Start(BufferedBinaryStream stream)
		{
			return true;
		}

		public abstract bool ProcessEmfRecord(EmfRecord record, long position);

		/// <summary>False when a handler stops, or when a record is shorter than its own type and size</summary>
		public bool Exec(BufferedBinaryStream stream)
		{
			if (!Start(stream)) return false;
			while (!stream.IsEof)
			{
				long position = stream.Position;
				var emr = new EMR { iType = (EMRTYPE)stream.ReadDWord(), nSize = (int)stream.ReadDWord() };
				if (emr.nSize < 8) return false;
				if (emr.iType != EMRTYPE.EOF && m_types != null && !m_types.Contains(emr.iType))
				{
					stream.SkipFast(emr.nSize - 8);
					continue;
				}
				if (!ProcessEmfRecord(Read(emr, stream), position)) return false;
				if (emr.iType == EMRTYPE.EOF) break;
			}
			return true;
		}

		/// <summary>The record of the type, read past its type and size</summary>
		public static EmfRecord Read(EMR emr, BufferedBinaryStream bs)
		{
			switch (emr.iType)
			{
				case EMRTYPE.HEADER: return new EmrMetaHeader(emr, bs);
				case EMRTYPE.EOF: return new EmrEof(emr, bs);
				case EMRTYPE.SETTEXTCOLOR: return new EmrSetTextColor(emr, bs);
				case EMRTYPE.SETBKCOLOR: return new EmrSetBkColor(emr, bs);
				case EMRTYPE.MOVETOEX: return new EmrMoveToEx(emr, bs);
				case EMRTYPE.LINETO: return new EmrLineTo(emr, bs);
				case EMRTYPE.SELECTOBJECT: return new EmrSelectObject(emr, bs);
				case EMRTYPE.SETCOLORSPACE: return new EmrSetColorSpace(emr, bs);
				case EMRTYPE.CREATEPEN: return new EmrCreatePen(emr, bs);
				case EMRTYPE.CREATEBRUSHINDIRECT: return new EmrCreateIndirectBrush(emr, bs);
				case EMRTYPE.STRETCHDIBITS: return new EmrStretchDiBits(emr, bs);
				case EMRTYPE.EXTTEXTOUTW: return new EmrExtTextOut(emr, bs);
				case EMRTYPE.SMALLTEXTOUT: return new EmrSmallTextOut(emr, bs);
				default: return new EmrGeneric(emr, bs);
			}
		}
	}
}
