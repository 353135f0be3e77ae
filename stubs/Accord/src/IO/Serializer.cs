// Stand-in for Accord.IO.Serializer (Accord.NET 3.8): binary (de)serialisation of models through BinaryFormatter.
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Accord.IO
{
    public static class Serializer
    {
        public static T Load<T>(Stream stream)
        {
            return (T)new BinaryFormatter().Deserialize(stream);
        }

        public static void Save<T>(T obj, Stream stream)
        {
            new BinaryFormatter().Serialize(stream, obj);
        }
    }
}
