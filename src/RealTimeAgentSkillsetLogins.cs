/*
 * Keeps an agent's skillset logins, read from a binary feed, and writes each one as an XML
 * element. ReadFromStream fills a list of SkillsetData from a count-prefixed block and reports the
 * bytes it consumed. GetRealTimeXml writes one SSSet or SSPC element per login and resolves
 * skillset names through RealTimeSkillset. GetOuterXmlTag opens each element with its attributes,
 * and the caller adds the children and closes it.
 */
using System;
using System.Collections;
using System.Xml;
using System.Configuration.Install;

namespace CCRSAppSvr {
	//--------------------------------------------------------------------------
	/// <summary>
	/// Contains real time agent skillset login info
	/// </summary>
	public class RealTimeAgentSkillsetLogins {

		struct SkillsetData {
			public ushort	skillsetId;
			public string	loginDn;
			public byte		priority;
			public bool		autoAnswer;
			public bool		autoLogout;
			public DateTime	loginTime;
		};

		const	string ssSetTag = "SSSet";	// main tag
		const	string ssPCTag = "SSPC";	// main tag
		const	string autoAnsAttrib = "AutoAns";
		const	string timeInAttrib = "TimeIn";

		ArrayList             agentSkillsets = new ArrayList();
		static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(RealTimeAgentSkillsetLogins));

		//----------------------------------------------------------------------
		public RealTimeAgentSkillsetLogins() {
		}

		//----------------------------------------------------------------------
		public bool ReadFromStream(ref EndianMemoryStream stream, out int totalBytesRead) {
			byte[]    lpBuff   = new byte[256];
			int       numRead;

			int       numSsSetLogins = stream.ReadInt32( lpBuff, 0, out numRead );
			totalBytesRead = numRead;
			if ( numSsSetLogins == 0 )
				return( true );

			int i; 
			// Stops once fewer than two bytes remain, so a truncated block leaves i below the
			// declared count and fails the check after the loop.
			for ( i=0; i < numSsSetLogins && stream.Position < stream.Length-1; i++) {
				SkillsetData data;
				
				data = new SkillsetData();
				data.skillsetId     = stream.ReadUInt16( lpBuff, 0, out numRead );
				totalBytesRead += numRead;
				data.loginDn        = stream.ReadString( lpBuff, 0, out numRead );
				totalBytesRead += numRead;
				// The priority and both flags are single bytes, counted by hand because ReadByte
				// reports no count; any nonzero flag byte reads as true.
				data.priority       = (byte)stream.ReadByte();
				totalBytesRead += 1;
				data.autoAnswer     = Convert.ToBoolean(stream.ReadByte());
				totalBytesRead += 1;
				data.autoLogout		= Convert.ToBoolean(stream.ReadByte());
				totalBytesRead += 1;
				data.loginTime      = stream.ReadTimeT( lpBuff, 0, out numRead );
				totalBytesRead += numRead;
	
				agentSkillsets.Add(data);
			}

			// On a short read, the logins parsed so far stay in agentSkillsets.
			if ( i != numSsSetLogins ) {
				log.Error("[20041202113806] Read " + i + " logins - expecting " + numSsSetLogins);
				return( false );
			}

			return( true );
		}

		//----------------------------------------------------------------------
		public bool GetRealTimeXml(bool isPCLogin, ref RealTimeSkillset skillsets, XmlTextWriter xmlText) {
			NameIdData		 nameId = new NameIdData();

			for ( int i=0; i < agentSkillsets.Count; i++ ) {
				SkillsetData elem = (SkillsetData)agentSkillsets[i];

				// The outer tag has to be opened before the name and DN children, because
				// attributes can only be written while the start tag is still open.
				if ( GetOuterXmlTag( isPCLogin, elem.autoAnswer, elem.autoLogout, elem.loginTime, xmlText ) == false ) {
					log.Warn("[20041202113627] GetOuterXmlTag could not create outer tag");
					return( false );
				}

				//
				// Skillset
				nameId.Initialize(elem.skillsetId, skillsets.GetSkillsetNameById(elem.skillsetId), NameIdData._enNameIdType.SkillSet);
				if ( nameId.OutputData( xmlText ) == false )
					return( false );

				//
				// DN
				if ( isPCLogin == false ) {
					// A blank or whitespace-only DN is written as seven zeros, so the DN element
					// always has text; loginDn must not be null. PC logins get no DN element.
					if ( elem.loginDn.Trim().Length == 0 )
						xmlText.WriteElementString( "DN", "0000000" );
					else
						xmlText.WriteElementString( "DN", elem.loginDn );
				}

				xmlText.WriteElementString( "Priority", elem.priority.ToString() );

				// Closes the element that GetOuterXmlTag left open.
				xmlText.WriteEndElement();
			}

			return( true );
		}

		//----------------------------------------------------------------------
		private bool GetOuterXmlTag(bool isPCLogin, bool autoAnswer, bool autoLogout, DateTime timeIn, XmlTextWriter xmlText) {
			// Leaves the start tag open for the caller. AutoAns and AutoLogout are always written
			// as 1 or 0, and TimeIn uses the sortable "s" pattern.
			if ( isPCLogin )
				xmlText.WriteStartElement( ssPCTag ); // main tag
			else
				xmlText.WriteStartElement( ssSetTag ); // main tag

			if ( autoAnswer )
				xmlText.WriteAttributeString( autoAnsAttrib, "1" );
			else
				xmlText.WriteAttributeString( autoAnsAttrib, "0" );

			if ( autoLogout )
				xmlText.WriteAttributeString( "AutoLogout", "1" );
			else
				xmlText.WriteAttributeString( "AutoLogout", "0" );

			xmlText.WriteAttributeString( timeInAttrib, timeIn.ToString("s") );

			return( true );
		}

		//----------------------------------------------------------------------
		public int Count {
			get {
				return agentSkillsets.Count;
			}
		}

	} // end of class RealTimeAgentSkillsetLogins
} // end namespace
