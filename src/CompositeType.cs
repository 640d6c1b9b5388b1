/*
 * A serializable data contract with two members, a flag and a text value; a new instance starts
 * with true and "Hello ".
 */
using System.Runtime.Serialization;
using System.Web;

namespace WCF_VELMERA_SolvaLia
{
    [DataContract]
    public class CompositeType
    {
        bool boolValue = true;
        string stringValue = "Hello ";

        [DataMember]
        public bool BoolValue
        {
            get { return boolValue; }
            set { boolValue = value; }
        }

        [DataMember]
        public string StringValue
        {
            get { return stringValue; }
            set { stringValue = value; }
        }
    }
}
