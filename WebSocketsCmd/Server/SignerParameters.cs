/*
 * Groups five strings, jsArr, type, serial, clearPIN and sigOptions, into one object whose
 * properties simply store and return values without validation.
 */
namespace WebSocketsCmd.Server
{
    public class SignerParameters
    {
        /// <summary>
        /// The only constructor takes no arguments, so every property starts null and must be set
        /// one by one.
        /// </summary>
        public SignerParameters()
        {

        }

        /// <summary>
        /// Kept as a string, and this class does not parse or check its contents.
        /// </summary>
        private string _jsArr;
        public string jsArr
        {
            get
            {
                return this._jsArr;
            }

            set
            {
                this._jsArr = value;
            }
        }

        private string _type;
        public string type
        {
            get
            {
                return this._type;
            }

            set
            {
                this._type = value;
            }
        }

        private string _serial;
        public string serial
        {
            get
            {
                return this._serial;
            }

            set
            {
                this._serial = value;
            }
        }

        private string _clearPIN;
        public string clearPIN
        {
            get
            {
                return this._clearPIN;
            }

            set
            {
                this._clearPIN = value;
            }
        }

        /// <summary>
        /// Shares its name with ObjData's sigOptions, but the two are separate fields with no link
        /// between them.
        /// </summary>
        private string _sigOptions;
        public string sigOptions
        {
            get
            {
                return this._sigOptions;
            }

            set
            {
                this._sigOptions = value;
            }
        }
    }
}
