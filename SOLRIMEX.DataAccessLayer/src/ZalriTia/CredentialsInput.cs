namespace ZalriTia
{
    /// <summary>
    /// What the login form hands back; Canceled when the user closed it.
    /// </summary>
    public class CredentialsInput
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool Canceled { get; set; }
    }
}
