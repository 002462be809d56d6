/*
 * One shared instance holds group-configuration and patch-approval error texts, both empty until
 * set.
 */
namespace WSUSManager
{
    public class WSUSServerErrors
    {
        public static WSUSServerErrors Instance { get; } = new WSUSServerErrors();

        public string GroupConfigError { get; set; } = "";

        public string PatchApprovalError { get; set; } = "";
    }
}
