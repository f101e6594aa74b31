using System;

namespace SOLRIMEX.DataAccessLayer
{
    /// <exclude />
    public interface IAuthorizor
    {
        /// <exclude />
        bool CheckIfConnectedtoSessionHub();

        /// <exclude />
        event EventHandler ConnectedToSessionHub;

        /// <exclude />
        event EventHandler LoginCancelled;

        /// <exclude />
        void ShowLoginWindow();

        /// <exclude />
        void ServerAskedClientToDisconnect();
    }
}
