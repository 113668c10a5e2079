/*
 * Keeps a connection flag and four strings in static fields, so every caller in the process reads
 * and writes the same values. The strings start as null, and Reset sets the flag to false and all
 * four strings to empty.
 */
using System;


namespace IxleTo
{
    class ReconnectClass
    {

        private static bool Connected;

        public static bool ConnectionDone
        {
            get
            {
                return Connected;
            }

            set
            {
                Connected = value;
            }
        }

        static string recTok;
        static string chanKey;
        static string sessReconnKey;
        static string sessKey;

        public static string Token
        {
            get
            {
                return recTok;
            }

            set
            {
                recTok = value;
            }
        }

        public static string ChannelKey
        {
            get
            {
                return chanKey;
            }

            set
            {
                chanKey = value;
            }
        }

        public static string SessionKey
        {
            get
            {
                return sessKey;
            }

            set
            {
                sessKey = value;
            }
        }

     
        public static void Reset()
        {
            ReconnectClass.ConnectionDone = false;
            // Token is cleared through its property, while the other strings are written straight
            // to their fields; the effect is the same because the setters only assign.
            ReconnectClass.Token = String.Empty;
            ReconnectClass.chanKey = String.Empty;
            ReconnectClass.sessReconnKey = String.Empty;
            ReconnectClass.sessKey = String.Empty;        
        }


      
    }
}
