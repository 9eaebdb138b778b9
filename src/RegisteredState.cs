using System;

/***
 * Enum holding the registration codes being used through the application
 * 
 * */
namespace CYTATOR
{
    public enum RegisteredState
    {
        /// <summary>
        /// Unknown is 0, the default value. VercodePage treats it as no cloud.
        /// </summary>
        Unknown,
        NotRegistered,
        AlreadyRegistered,
        Registered,
        Inactive
    }
}
