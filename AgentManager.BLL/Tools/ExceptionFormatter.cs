using System;

namespace AgentManager.BLL.Tools
{
    /// <summary>
    /// Serve per formattare l'eccezione come log di errore
    /// Nei metodi che effettuano degli LOG
    /// Usarlo sempre come libreria condivisa
    /// </summary>
    public static class ExceptionFormatter
    {
        /// <summary>
        /// Formatta le eccezioni per il LOG
        /// </summary>
        /// <param name="ex">Eccezione oggetto</param>
        /// <param name="description">Descrizione dell'errore</param>
        /// <returns></returns>
        public static string LogException(Exception ex, string description)
        {
            // Follows at most three inner exceptions; deeper ones are left out of the text.
            string retValue = string.Format("Desc: {0}\r\n", description);
            retValue += string.Format("Ex: {0} - {1}\r\n", ex.Message, ex.StackTrace);
            if (ex.InnerException != null)
            {
                retValue += string.Format("Ex2: {0} - {1}\r\n", ex.InnerException.Message, ex.InnerException.StackTrace);
                if (ex.InnerException.InnerException != null)
                {
                    retValue += string.Format("Ex3: {0} - {1}\r\n", ex.InnerException.InnerException.Message, ex.InnerException.InnerException.StackTrace);
                    if (ex.InnerException.InnerException.InnerException != null)
                    {
                        retValue += string.Format("Ex4: {0} - {1}\r\n", ex.InnerException.InnerException.InnerException.Message, ex.InnerException.InnerException.InnerException.StackTrace);
                    }
                }
            }
            return retValue;
        }

        /// <summary>
        /// Formatta le eccezioni per il LOG	
        /// </summary>
        /// <param name="systemErrorCode">Errore numerico</param>
        /// <param name="description">Descrizione dell'errore</param>
        /// <returns></returns>
        public static string LogSystemError(int systemErrorCode, string description)
        {
            // Only codes 5 and 1060 get a description. Any other code is reported by number only.
            string retValue = string.Format("Desc: {0}\r\n", description);

            switch (systemErrorCode)
            {
                case 5:
                    retValue += string.Format("Ex: ErrorCode:{0} - {1}\r\n",systemErrorCode, "Accesso negato");
                    break;
                case 1060:
                    retValue += string.Format("Ex: ErrorCode:{0} - {1}\r\n", systemErrorCode, "Il servizio specificato non esiste come servizio installato"); 
                    break;
                default:
                    retValue += string.Format("Ex: ErrorCode:{0}\r\n check list of error at \"{1}\"", systemErrorCode, "https://docs.microsoft.com/it-it/windows/win32/debug/system-error-codes");
                    break;
            }
            
            return retValue;
        }
    }
}
