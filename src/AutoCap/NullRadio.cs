/*
 * Radio with no hardware behind it: frequency is always 0 and version is "None".
 */
namespace NORMETO.AutoCap
{
    public class NullRadio : IRadio, IReportsVersion
    {
        public decimal Frequency
        {
            get { return 0.0m; }
        }

        public string VersionString
        {
            get { return "None"; }
        }
    }
}
