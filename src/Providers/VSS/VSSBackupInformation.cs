using System;
using System.Collections.Generic;
using System.Xml;

using WelmeVio.FileCatalogue;

using MountToolLib.Providers.VHD;

namespace MountToolLib.Providers.VSS {
	/// <summary>
	/// File based backups will not be able implement the IXMLParser interface so they will have to use the xml parser.  In this case the backup will be stored as a file.
	/// </summary>

	public interface IXMLParser {

		/// <summary>
		/// XML data must be converted into an object
		/// </summary>
		object GetXMLDataFromXMLDocument ( XmlDocument XMLData );

	}//IXMLParser

	/// <summary>
	/// Interface that must be implemented for all file based backups.
	/// </summary>
	public interface IFileBasedBackupInformationProvider {

		/// <summary>
		/// returns the list of backups found at the path
		/// </summary>
		List<VHDBackupInformation> GetBackupInformation ( );
		

		/// <summary>
		/// The path that the backup is stored at
		/// </summary>
		String DataPath { get; set; }

	}//IFileBasedBackupInformationProvider

}//MountToolLib.Providers.VSS
