/*
 * Plain settings record, kept in Properties.Settings.Default.Configuration, holding
 * DefaultElecciones, DefaultCandidatura and DefaultINE, each with a matching Lock flag, plus a
 * time-stamp switch.
 */
using System.Configuration;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace BrivoNia
{
	[CustomSerializableAttribute]
    public class Configuration
    {
		[CustomSerializableAttribute]
		public string DefaultElecciones;
		[CustomSerializableAttribute]
		public bool LockElecciones;
		[CustomSerializableAttribute]
		public string DefaultCandidatura;
		[CustomSerializableAttribute]
		public bool LockCandidatura;
		[CustomSerializableAttribute]
		public string DefaultINE;
		[CustomSerializableAttribute]
		public bool LockINE;
		[CustomSerializableAttribute]
        public bool useTimeStamp = true;
    }
}
