namespace Drarovia.Scatter
{
    public enum SignInResult
    {
        Success,
        InvalidCredentials,
        ServerFailure,
        ProtocolMismatch
    }

    public enum SignUpResult
    {
        /// <summary>
        /// A new account was created.
        /// </summary>
        Success,
        /// <summary>
        /// The email and password were those of an existing account, which is now signed in.
        /// </summary>
        SuccessSignedIn,
        DuplicateEmail,
        ServerFailure,
        ProtocolMismatch
    }
}
