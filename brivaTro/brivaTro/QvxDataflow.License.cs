namespace brivaTro
{
    public partial class QvxDataflow
    {
        // Nothing sets this, so the licence check always runs.
        private readonly bool skipLicenseCheckForGovernance = false;
    }
}
