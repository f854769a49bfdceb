/*
 * Plain holder for one command string, a flag saying whether a reply is expected, and that reply
 * text, which defaults to empty.
 */
namespace GarneNor
{
    public class clsCommandSet
    {
        public string command { get; set; }
        public bool responseExpected { get; set; }
        public string response { get; set; }

        public clsCommandSet(string setCommand, bool setResponseExpected, string setResponse = "")
        {
            this.command = setCommand;
            this.responseExpected = setResponseExpected;
            this.response = setResponse;
        }

    }
}
