/*
 * Carries three strings, data, type and sigOptions, each stored in its own private field through a
 * plain getter and setter.
 */
namespace WebSocketsCmd.Server
{
    public class ObjData
    {
        /// <summary>
        /// All three properties start null, nothing is required before use, and setting one does
        /// not affect the others.
        /// </summary>
        public ObjData()
        {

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
