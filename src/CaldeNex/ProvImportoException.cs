/*
 * Exception type that carries only a message and is marked serializable.
 */
namespace CaldeNex;

[System.Serializable]
public class ProvImportoException : System.Exception
{
    public ProvImportoException(string Message) : base(Message)
    {

    }
}
