using IDataAccessLayer;

namespace SOLRIMEX.DataAccessLayer
{
    /// <summary>
    /// Shows the login window when the user asks for it.
    /// </summary>
    public class ManualLogin : IManualLogin
    {
        private readonly IMaster _master;

        public ManualLogin(IMaster master)
        {
            _master = master;
        }

        public void ShowLoginWindow()
        {
            _master.ForceShowLoginWindow();
        }
    }
}
