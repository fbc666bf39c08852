/*
 * Holds one result as a plain object: an integer code plus four strings named data, type, error
 * and serial. Each property reads and writes its own private field with no checks or conversion,
 * so whatever a caller sets is returned unchanged.
 */
namespace WebSocketsCmd.Server
{
    public class DataResponse
    {
        /// <summary>
        /// Leaves code at 0 and every string property null until they are set.
        /// </summary>
        public DataResponse()
        {

        }

        /// <summary>
        /// Copies each argument straight into the matching property, so null or empty strings are
        /// stored exactly as given.
        /// </summary>
        public DataResponse(int code, string data, string type, string error, string serial)
        {
            this.code = code;

            this.data = data;
            this.type = type;

            this.error = error;
            this.serial = serial;
        }

        private int _code;
        public int code
        {
            get
            {
                return this._code;
            }

            set
            {
                this._code = value;
            }
        }

        private string _data;
        public string data
        {
            get
            {
                return this._data;
            }

            set
            {
                this._data = value;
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

        private string _error;
        public string error
        {
            get
            {
                return this._error;
            }

            set
            {
                this._error = value;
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
    }
}
