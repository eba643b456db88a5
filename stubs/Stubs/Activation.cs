// Stand-in for the licence service, which cannot be reached here. Activation is offered, and
// every request is refused; no key is ever accepted.
namespace DRAMEVAN.Utils.CE.Web
{
    public static class Activation
    {
        public static bool ActivationEnabled()
        {
            return true;
        }

        public static bool Activate(string email, string key, out string msg)
        {
            msg = "The licence service refused the activation.";
            return false;
        }
    }
}
