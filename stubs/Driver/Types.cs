/*
 * Stand-in for the driver SDK's data types: objects, components, members, vectors, colours,
 * selectors, textures and the exceptions a command can throw (named by the app's error "type").
 */
using System;
using System.Collections.Generic;
using AltTester.AltTesterSDK.Driver.Communication;
using Newtonsoft.Json;

namespace AltTester.AltTesterSDK.Driver
{
    public enum By
    {
        TAG, LAYER, NAME, COMPONENT, PATH, ID, TEXT, TRANSFORM_ID
    }

    public enum AltType
    {
        PRIMITIVE, OBJECT, ARRAY
    }

    public enum AltFieldsSelections
    {
        ClassFields, InheritedFields
    }

    public enum AltPropertiesSelections
    {
        ClassProperties, InheritedProperties
    }

    public enum AltMethodSelection
    {
        ClassMethods, InheritedMethods
    }

    [Serializable]
    public struct AltVector2
    {
        public float x;
        public float y;

        public AltVector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    [Serializable]
    public struct AltVector3
    {
        public float x;
        public float y;
        public float z;

        public AltVector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    [Serializable]
    public struct AltColor
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public AltColor(float r, float g, float b, float a = 1)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public class AltTextureInformation
    {
        public byte[] imageData;
        public AltVector2 scaleDifference;
        public AltVector3 textureSize;

        public AltTextureInformation(byte[] imageData, AltVector2 scaleDifference, AltVector3 textureSize)
        {
            this.imageData = imageData;
            this.scaleDifference = scaleDifference;
            this.textureSize = textureSize;
        }
    }

    [Serializable]
    public class AltComponent
    {
        public string componentName;
        public string assemblyName;

        public AltComponent() { }

        public AltComponent(string componentName, string assemblyName)
        {
            this.componentName = componentName;
            this.assemblyName = assemblyName;
        }
    }

    public class AltProperty
    {
        public string name;
        public string value;
        public AltType type;
    }

    /// <summary>An entry of the scene list: a scene (ids 0) or an object under transformParentId.</summary>
    public class AltObjectLight
    {
        public string name;
        public int id;
        public bool enabled;
        public string type;
        public int transformId;
        public int transformParentId;
    }

    /// <summary>An object found in the app; its methods are commands on the driver that found it.</summary>
    public class AltObject
    {
        public string name;
        public int id;
        public float x;
        public float y;
        public float z;
        public string type;
        public bool enabled;
        public float worldX;
        public float worldY;
        public float worldZ;
        public int transformId;
        public int transformParentId;

        [JsonIgnore]
        internal CommunicationHandler Handler;

        private T send<T>(string command, object parameters = null)
        {
            var data = Handler.Send(command, this, parameters);
            return data == null ? default : data.ToObject<T>();
        }

        public string GetText() => send<string>("getText");

        /// <summary>
        /// The submit argument has no default here, so every caller must pass it. The SDK's SetText
        /// lets it be left out, and then it is false.
        /// </summary>
        public AltObject SetText(string text, bool submit) =>
            Handler.Adopt(send<AltObject>("setText", new { value = text, submit }));

        /// <summary>
        /// The maxDepth argument has no default here, so every caller must pass it. The SDK's
        /// GetComponentProperty lets it be left out, and then it is 2.
        /// </summary>
        public T GetComponentProperty<T>(string componentName, string propertyName, string assemblyName, int maxDepth) =>
            send<T>("getComponentProperty", new { component = componentName, property = propertyName, assembly = assemblyName, maxDepth });

        public List<AltComponent> GetAllComponents() => send<List<AltComponent>>("getAllComponents");

        public List<AltProperty> GetAllFields(AltComponent component, AltFieldsSelections selection) =>
            send<List<AltProperty>>("getAllFields", new { component, inherited = selection == AltFieldsSelections.InheritedFields });

        public List<AltProperty> GetAllProperties(AltComponent component, AltPropertiesSelections selection) =>
            send<List<AltProperty>>("getAllProperties", new { component, inherited = selection == AltPropertiesSelections.InheritedProperties });

        public List<string> GetAllMethods(AltComponent component, AltMethodSelection selection) =>
            send<List<string>>("getAllMethods", new { component, inherited = selection == AltMethodSelection.InheritedMethods });

        public Dictionary<string, object> GetAllVisualElementProperties() =>
            send<Dictionary<string, object>>("getAllVisualElementProperties");
    }

    /// <summary>Runs callbacks queued from network threads on the thread that calls Cycle.</summary>
    public delegate void SendResponse();

    public class AltResponseQueue
    {
        private readonly Queue<SendResponse> queue = new Queue<SendResponse>();

        public void ScheduleResponse(SendResponse response)
        {
            lock (queue)
            {
                queue.Enqueue(response);
            }
        }

        /// <summary>Runs the callbacks queued before this call; later ones wait for the next cycle.</summary>
        public void Cycle()
        {
            for (int count = GetCount(); count > 0; count--)
            {
                SendResponse response;
                lock (queue)
                {
                    if (queue.Count == 0)
                    {
                        return;
                    }
                    response = queue.Dequeue();
                }
                response();
            }
        }

        public void Clear()
        {
            lock (queue)
            {
                queue.Clear();
            }
        }

        public int GetCount()
        {
            lock (queue)
            {
                return queue.Count;
            }
        }
    }

    public class AltException : Exception
    {
        public AltException(string message) : base(message) { }
    }

    public class ConnectionException : AltException
    {
        public ConnectionException(string message) : base(message) { }
    }

    public class CommandResponseTimeoutException : AltException
    {
        public CommandResponseTimeoutException(string message) : base(message) { }
    }

    public class NotFoundException : AltException
    {
        public NotFoundException(string message) : base(message) { }
    }

    public class AltCameraNotFoundException : AltException
    {
        public AltCameraNotFoundException(string message) : base(message) { }
    }

    public class PropertyNotFoundException : AltException
    {
        public PropertyNotFoundException(string message) : base(message) { }
    }

    public class ComponentNotFoundException : AltException
    {
        public ComponentNotFoundException(string message) : base(message) { }
    }

    public class NullReferenceException : AltException
    {
        public NullReferenceException(string message) : base(message) { }
    }

    public class FormatException : AltException
    {
        public FormatException(string message) : base(message) { }
    }

    public class UnknownErrorException : AltException
    {
        public UnknownErrorException(string message) : base(message) { }
    }

    public class AltRecvallMessageFormatException : AltException
    {
        public AltRecvallMessageFormatException(string message) : base(message) { }
    }

    public class AltRecvallMessageIdException : AltException
    {
        public AltRecvallMessageIdException(string message) : base(message) { }
    }
}
