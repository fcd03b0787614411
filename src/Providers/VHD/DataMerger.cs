/*
 * Chooses between an existing and an incoming string value, treating null and empty as missing.
 */
namespace MountToolLib.Providers.VHD
{
    public class DataMerger
    {
        /// <summary>
        /// A missing side yields the other side, and equal values or a false ReplaceOldWithNew keep
        /// the master. For example, ("C", "D", false) gives "C", ("", "D", false) gives "D", and
        /// ("C", "D", true) gives "D".
        /// </summary>
        public string MergeStrings(string MasterData, string NewData, bool ReplaceOldWithNew)
        {
            if(MasterData == null) { MasterData = string.Empty; }
            if(NewData == null) { NewData = string.Empty; }

            if(MasterData == string.Empty)
            {
                if(NewData == string.Empty)
                {
                    return string.Empty;
                }

                return NewData;
            }

            if(NewData == string.Empty)
            {
                return MasterData;
            }

            if(NewData == MasterData)
            {
                return MasterData;
            }

            if(ReplaceOldWithNew)
            {
                return NewData;
            }

            return MasterData;
        }
    }
}
