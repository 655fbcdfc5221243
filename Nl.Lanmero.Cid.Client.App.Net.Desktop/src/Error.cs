/// <summary>
/// Names error outcomes as numeric codes, with None meaning no error.
/// </summary>
public enum Error
    {
        None,
        /// <summary>
        /// None defaults to 0; failures carry explicit values 100 to 113, so reordering members
        /// keeps their numbers.
        /// </summary>
        InvalidUziPas = 100,
        NonActivatedUziPas = 101,
        UnnamedUziPas = 102,
        ZorgverlenerUziPas = 103,
        UziPasRevoked = 104,
        UziPasExpired = 105,
        UziPasNotYetActive = 106,
        UziPasBlocked = 107,
        UziPasAlreadyRegistered = 108,
        DomainNotFound = 109,
        NotACyroRoSmartcard = 110,
        NonEmptyCyroRoSmartcard = 111,
        BlueXWorkflowException = 112,
        CidServerException = 113,
    }
