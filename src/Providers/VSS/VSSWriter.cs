/*
 * Fixed set of known VSS writers, each a name and writer ID created once in the static constructor
 * and listed in SupportedWriters. Equality and hashing depend on the writer ID alone, ignoring
 * case, so two instances with the same ID are equal whatever their names. The Components entry
 * carries an ID that is not a GUID.
 */
using System;

namespace MountToolLib.Providers.VSS
{
    [Serializable()]
    public class VSSWriter
    {
        public static VSSWriter[] SupportedWriters;

        public static readonly VSSWriter ASR;
        public static readonly VSSWriter HyperV;
        public static readonly VSSWriter Components;

        public string Name { get { return this.name; } }
        public string WriterId { get { return this.writerId; } }

        private string name;
        private string writerId;

        static VSSWriter()
        {
            ASR = new VSSWriter("ASR", "be000cbe-11fe-4426-9c58-531aa6355fc4");
            HyperV = new VSSWriter("HyperV", "66841cd4-6ded-4f4b-8f17-fd23f8ddc3de");
            Components = new VSSWriter("Components", "_Components");
            SupportedWriters = new VSSWriter[] { ASR, HyperV, Components };
        }

        protected VSSWriter(string name, string writerId)
        {
            this.name = name;
            this.writerId = writerId;
        }

        public override bool Equals(object obj)
        {
            VSSWriter that = obj as VSSWriter;
            if (that == null)
                return false;

            // Two null IDs count as equal; a null ID never equals a non-null one.
            return (this.WriterId == null && that.WriterId == null) ||
                   (this.WriterId != null && that.WriterId != null && this.WriterId.ToLower() == that.WriterId.ToLower());
        }

        /// <summary>
        /// Ignores case, as Equals does, so equal writers hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            if (this.WriterId == null)
                return 0;
            return this.WriterId.ToLower().GetHashCode();
        }

        public override string ToString()
        {
            // Prints as name, ":=", then ID, with placeholder text standing in for a missing name
            // or ID.
            return string.Format("{0}:={1}", this.Name ?? "<Unknown Writer>", this.WriterId ?? "<Unknown ID>");
        }
    }
}
