/*
 * Keeps the calls attached to one agent, read from a binary feed, and writes them as XML.
 * ReadFromStream fills a list of CallData from a count-prefixed block. GetRealTimeXml then looks
 * up each call's full record in a RealTimeCall by accessId and vbId, so that object must already
 * be loaded. Each match becomes a Call element. The skillset, lines, activity and type come from
 * the RealTimeCall record, while the start time and far-end DN come from this class's own record.
 */
using System;
using System.Collections;
using System.Xml;
using System.Configuration.Install;

namespace CCRSAppSvr {
	//--------------------------------------------------------------------------
	/// <summary>
	/// Contains real time agent call info
	/// </summary>
	public class RealTimeAgentCalls {
		const    int        maxNumCallDetailAttributes = 3;

		const	string detailTag = "Detail";	// main tag
		const	string farEndDNAttrib = "FarEndDN";
		const	string browserActiveAttrib = "BrowserActive";
		const   string textChatActiveAttrib = "TextChatActive";

		/// <summary>
		/// One agent call, filled in the wire order used by ReadFromStream; accessId together with
		/// vbId is the key for finding the matching RealTimeCall record.
		/// </summary>
		struct CallData {
			public  ushort		accessId;
			public	int			vbId;
			public	DateTime	startTime;
			public	bool		isActive;
			public  DateTime	activeStartTime;
			public	string		farEndDn;
		};

		/// <summary>
		/// Boxed CallData values in stream order; ReadFromStream only appends, so reading twice
		/// keeps both sets.
		/// </summary>
		ArrayList              agentCalls = new ArrayList();
		static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(RealTimeAgentCalls));
		//----------------------------------------------------------------------
		public RealTimeAgentCalls() {
		}

		//----------------------------------------------------------------------
		public bool ReadFromStream(ref EndianMemoryStream stream, out int totalBytesRead) {
			byte[]    lpBuff   = new byte[256];
			int       numRead;

			int       numAgentCalls = stream.ReadInt32( lpBuff, 0, out numRead );
			totalBytesRead = numRead;
			// A zero count is a valid empty block: only the bytes of the count are reported and
			// the list stays empty.
			if ( numAgentCalls == 0 )
				return( true );

			int	i; 
			// The loop also stops once fewer than two bytes remain, so a truncated block leaves i
			// below the declared count.
			for ( i=0; i < numAgentCalls && stream.Position < stream.Length-1; i++) {
				CallData data;
				
				data = new CallData();
				data.accessId         = stream.ReadUInt16( lpBuff, 0, out numRead );
				totalBytesRead += numRead;
				data.vbId             = stream.ReadInt32( lpBuff, 0, out numRead );
				totalBytesRead += numRead;
				data.startTime        = stream.ReadTimeT( lpBuff, 0, out numRead );
				totalBytesRead += numRead;
				// A single flag byte where any nonzero value reads as true; one byte is added by
				// hand because ReadByte reports no count.
				data.isActive	      = Convert.ToBoolean(stream.ReadByte());
				totalBytesRead += 1;
				data.activeStartTime  = stream.ReadTimeT( lpBuff, 0, out numRead );
				totalBytesRead += numRead;
				data.farEndDn	      = stream.ReadString( lpBuff, 0, out numRead );
				totalBytesRead += numRead;
	
				agentCalls.Add(data);
			}

			// A short read returns false, but records already parsed stay in agentCalls and are
			// still counted by Count. For example, a count of 3 with data for only two records
			// gives i = 2.
			if ( i != numAgentCalls ) {
				log.Error("[20041202113803] Read " + i + " calls - expecting " + numAgentCalls);
				return( false );
			}

			return( true );
		}

		//----------------------------------------------------------------------
		public int Count {
			get {
				return agentCalls.Count;
			}
		}

		//----------------------------------------------------------------------
		public bool GetRealTimeXml(ref RealTimeCall calls, ref RealTimeSkillset skillsets, XmlTextWriter xmlText) {
			NameIdData		nameId = new NameIdData();

			for ( int i=0; i < agentCalls.Count; i++ ) {
				CallData			 elem;
				RealTimeCall.BinaryCallData	callData;

				elem = (CallData)agentCalls[i];

				// Calls missing from the RealTimeCall set are skipped with a warning, so fewer
				// Call elements than Count can be written.
				if ( calls.GetCallDataById( elem.accessId, elem.vbId, out callData) == false ) {
					log.Warn("[20041202113626] GetRealTimeXml could not find call info");
					continue;
				}

				xmlText.WriteStartElement( "Call" );

				//
				// Skillset name
				if (callData.skillsetId > 0) {
					nameId.Initialize(callData.skillsetId, skillsets.GetSkillsetNameById(callData.skillsetId), NameIdData._enNameIdType.SkillSet);
					if ( nameId.OutputData( xmlText ) == false )
						return( false );
				}
					
				// Physical line
				xmlText.WriteElementString( "PhysicalLine", callData.physicalLine.ToString() );
				// For example, physical 12 with target 0 or 12 writes only PhysicalLine, while
				// target 15 writes both.
				if ( callData.targetLine > 0 && callData.targetLine != callData.physicalLine ) {
					xmlText.WriteElementString( "TargetLine", callData.targetLine.ToString() );
				}

				// Start time
				xmlText.WriteElementString( "StartTime", elem.startTime.ToString("s") ); 

				// Activity
				if ( GetActivityXml( callData.activeStartTime, callData.active, xmlText ) == false )
					return( false );

				//
				// Type
				if ( GetCallTypeXml( ref elem, ref calls, ref callData, xmlText ) == false )
					return( false );

				xmlText.WriteEndElement();

			}

			return( true );
		}

		//----------------------------------------------------------------------
		private bool GetActivityXml(DateTime startTime, bool active, XmlTextWriter xmlText) {
			xmlText.WriteStartElement( "Activity" );	// main tag
			if ( active )
				xmlText.WriteAttributeString( "Active", "1" );
			else
				xmlText.WriteAttributeString( "Active", "0" );
			xmlText.WriteAttributeString( "StartTime", startTime.ToString("s") );
			xmlText.WriteEndElement();

			return( true );
		}
	
		//----------------------------------------------------------------------
		private bool GetCallTypeXml(ref CallData call, ref RealTimeCall calls, ref RealTimeCall.BinaryCallData callData, XmlTextWriter xmlText) {

			xmlText.WriteStartElement( "CallType" );

			//
			// Type
			if ( calls.GetCallTypeXml( "Type", ref callData, xmlText ) == false) {
				log.Error("[20041202113804] calls.GetCallTypeByIdXml Could not get a valid call type");
				return( false );
			}


			//
			// Detail
			if ( GetCallDetailXml( call.farEndDn, false, false, xmlText ) == false ) {
				log.Error("[20041202113805] GetCallDetailXml Could not get valid call detail");
				return( false );
			}

			xmlText.WriteEndElement();

			return( true );
		}
	
		//----------------------------------------------------------------------
		private bool GetCallDetailXml(string farEndDn, bool browserActive, bool textChatActive, XmlTextWriter xmlText) {

			// Writes nothing when there is no far-end DN and neither flag is set; farEndDn must
			// not be null because its Length is read.
			if ( farEndDn.Length == 0 && browserActive == false && textChatActive == false )
				return( true ); // nothing to do

			xmlText.WriteStartElement( "Activity" );	// main tag

			if ( farEndDn.Length > 0 )
				xmlText.WriteAttributeString( farEndDNAttrib, farEndDn );
			if ( browserActive )
				xmlText.WriteAttributeString( browserActiveAttrib, "1" );
			if ( textChatActive )
				xmlText.WriteAttributeString( textChatActiveAttrib, "1" );


			xmlText.WriteEndElement();

			return( true );
		}

	} // end class RealTimeAgentCalls
} // end namespace
