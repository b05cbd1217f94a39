using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Tools
{
  public class RequestHandler
  {
    Dictionary<Guid, Request> conversations = new Dictionary<Guid, Request>();
    object conversationLock = new object();

    #region task helpers
    static Task tsk(Action code)
    {
      return Task.Factory.StartNew(code, TaskCreationOptions.PreferFairness);
    }
    static Task longTsk(Action code)
    {
      return Task.Factory.StartNew(code, TaskCreationOptions.LongRunning);
    }
    #endregion

    public byte[] CreateConversation(object query, string tag, Action<object, bool> conversationCallback)
    {
      // create a request and store it.
      byte[] ret;
      Request request = new Request(query, tag);
      // store
      lock (conversationLock) { conversations.Add(request.id, request); }
      // convert to byte array
      ret = Serialize(request);
      // inject callback after we generate id and Serialize;
      // keep track of callbacks locally..no need to send this to the remote client. Might think about it though, it might help us be more systematic with conversations.
      request.conversationCallback = conversationCallback;
      return ret;// send to the client to be processed.
    }
    public byte[] CreateReply(Request req, object reply, bool conversationComplete = false)
    {
      // convert
      req.Reply(reply, conversationComplete);
      // serialize
      return Serialize(req);
    }
    public static bool IsRequest(object o, out Request r)
    {
      r = null;
      if (o.GetType().Equals(typeof(RequestHandler.Request)))
      {
        r = (Request)o;
        return true;
      }
      return false;
    }
    public static bool IsRequest(byte[] bytes, out Request req)
    {
      object o;
      string err;

      // if we can deserialize into an object, we;ll check if it is a request.
      if (DeSerialize(bytes, out o, out err, true) && IsRequest(o, out req))
      {
        return true;
      }
      else
      {
        req = null;
        return false;
      }
    }

    public static bool IsRequest(byte[] buffer, int numBytes, out Request req)
    {
      byte[] o = new byte[numBytes];
      Array.Copy(buffer, 0, o, 0, numBytes);
      return IsRequest(o, out req);
    }

    /// <summary>
    /// Update a stored conversation from incoming bytes. Returns false if the bytes hold no request,
    /// a request whose conversation is unknown, or an error occurred.
    /// </summary>
    /// <param name="buffer"></param>
    /// <param name="numBytes"></param>
    /// <param name="errMsg"></param>
    /// <returns></returns>
    public bool UpdateConversation(byte[] buffer, int numBytes, out string errMsg)
    {
      errMsg = "";

      try
      {
        if (IsRequest(buffer, numBytes, out Request req))
        {
          Request localReq = null;
          bool found = false;

          // lock updating of shared resource
          if (req.GetState() == Request.State.Complete)
          {
            lock (conversationLock) { found = conversations.TryGetValue(req.id, out localReq); if (found) conversations.Remove(req.id); }
          }
          else
          {
            lock (conversationLock) { found = conversations.TryGetValue(req.id, out localReq); }
          }

          // if we found the conversation request, update it on a worker thread. Let the parent know if we found the conversation.
          if (localReq != null) localReq.Update(req);

          return found;
        }
      }
      catch (Exception error)
      {
        errMsg = error.Message;
        return false;
      }
      errMsg = "The bytes hold no request.";
      return false;
    }

    /// <summary>
    /// Another overload of UpdateConversation method
    /// </summary>
    /// <param name="req"></param>
    /// <param name="errMsg"></param>
    /// <returns></returns>
    public bool UpdateConversation(byte[] req, out string errMsg)
    {
      errMsg = "";

      try
      {
        if (IsRequest(req, out Request reqObj))
        {
          Request localReq = null;
          bool found = false;

          // lock updating of shared resource
          if (reqObj.GetState() == Request.State.Complete)
          {
            lock (conversationLock) { found = conversations.TryGetValue(reqObj.id, out localReq); if (found) conversations.Remove(reqObj.id); }
          }
          else
          {
            lock (conversationLock) { found = conversations.TryGetValue(reqObj.id, out localReq); }
          }

          // if we found the conversation request, update it on a worker thread. Let the parent know if we found the conversation.
          if (localReq != null) localReq.Update(reqObj);

          return found;
        }
      }
      catch (Exception error)
      {
        errMsg = error.Message;
        return false;
      }
      errMsg = "The bytes hold no request.";
      return false;
    }

    #region serialization
    public static bool DeSerialize(byte[] serializedObject, out object deserialized, out string err, bool foreignObject = true)
    {
      deserialized = null;
      err = "";

      try
      {
        deserialized = DeSerialize(serializedObject, foreignObject);
      }
      catch (Exception error)
      {
        err = error.Message;
        return false;
      }
      return true;
    }

    /// <summary>
    /// Deserializes bytes to an object.
    /// </summary>
    /// <param name="serialized"></param>
    /// <returns></returns>
    public static object DeSerialize(byte[] serializedObject, bool foreignObject = true)
    {
      object deserialized;
      if (!foreignObject)
      {
        // This will return a cast exception if not deserialized into the correct type. Regular deserializing.
        try
        {
          deserialized = new BinaryFormatter { Binder = new TypeConvertor(Assembly.GetCallingAssembly()) }.Deserialize(new MemoryStream(serializedObject));
        }
        catch (Exception error)
        {
          // will fail if the object is deserialized in the source library instead of the consuming library. 
          try
          {
            BinaryFormatter bf = new BinaryFormatter { Binder = new TypeConvertor(Assembly.GetCallingAssembly()) };
            deserialized = bf.Deserialize(new MemoryStream(serializedObject));
          }
          catch (Exception inner)
          {
            string err = "DeserializationException: AbstractTcpLib could not deserialize this data." +
                "The error message returned is: " + inner.Message + ", " + error.Message;
            throw new SerializationException(err, inner);
          }
        }
      }
      else
      {
        // The type convertor that will deserialize this object from a foreign asssembly - self referencing here because it is a static method call.
        try
        {
          BinaryFormatter bf = new BinaryFormatter();
          bf.Binder = new TypeConvertor(Assembly.GetCallingAssembly());
          deserialized = bf.Deserialize(new MemoryStream(serializedObject));
        }
        catch (Exception error)
        {
          string err = "DeserializationException: AbstractTcpLib could not deserialize this data." +
              "The error message returned is: " + error.Message;
          throw new SerializationException(err, error);
        }
      }
      return deserialized;
    }

    /// <summary>
    /// Create a serialized version of an object to send to a client over a networkstream.
    /// </summary>
    /// <param name="o">Object to send to a client/remote computer</param>
    /// <returns>byte[] of serialized data</returns>
    public static byte[] Serialize(object o)
    {
      byte[] ret = null;
      MemoryStream memoryStream = new MemoryStream();
      BinaryFormatter binaryFormatter = new BinaryFormatter();
      binaryFormatter.Serialize(memoryStream, o);
      if (memoryStream.Length > 0)
      {
        memoryStream.Position = 0;
        ret = memoryStream.ToArray();
      }
      memoryStream.SetLength(0);
      memoryStream.Close();

      return ret;
    }
    #endregion

    public class TypeConvertor : SerializationBinder
    {
      private Assembly targetAssembly;

      public TypeConvertor(Assembly targetAssembly) { this.targetAssembly = targetAssembly; }
      public override Type BindToType(string assemblyName, string typeName)
      {
        string typeToDeserialize = string.Empty;
        string requestedType = string.Format("{0}, {1}", typeName, assemblyName);
        Type ret = null;

        assemblyName = targetAssembly.FullName;
        // load the assembly, for whatever reason.
        // I've only witnessed a crash when deserializing objects from drawing and form assemblies. So handle them here.
        Assembly.Load(assemblyName);
        if (typeName.StartsWith("System.Drawing"))
        {
          ret = typeof(System.Drawing.Size).Assembly.GetType(typeName);
        }
        else if (typeName.StartsWith("System.Windows.Forms"))
        {
          ret = typeof(Form).Assembly.GetType(typeName);
        }
        else if (typeName.Equals("BricViewStation.FrmMain+ViewerConfig"))
        {
          ret = Type.GetType(string.Format("{0}, {1}", "Iacs4PC.ViewerConfig", assemblyName), false, true);
        }
        else if (typeName.Equals("BricViewStation.FrmMain+View"))
        {
          ret = Type.GetType(string.Format("{0}, {1}", "Iacs4PC.View", assemblyName), false, true);
        }
        else if (typeName.Equals("Iacs4PC.FrmMain+ViewerConfig"))
        {
          ret = Type.GetType(string.Format("{0}, {1}", "Iacs4PC.ViewerConfig", assemblyName), false, true);
        }
        else if (typeName.Equals("Iacs4PC.FrmMain+View"))
        {
          ret = Type.GetType(string.Format("{0}, {1}", "Iacs4PC.View", assemblyName), false, true);
        }
        else if (typeName.StartsWith("System.Collections.Generic"))
        {
          ret = typeof(List<string>).Assembly.GetType(typeName);
        }
        else
        {
          typeToDeserialize = string.Format("{0}, {1}", typeName, assemblyName);
        }

        #region Comms/Object passing Library
        if (typeName.Contains(".RequestHandler") && !typeName.Contains("Tools.RequestHandler"))
        {
          typeName = "Tools.RequestHandler" + Regex.Split(typeName, ".RequestHandler")[1];
        }

        if (ret == null) { ret = Assembly.GetExecutingAssembly().GetType(typeName); }

        // let's remain flexible. i.e. allow users to name their RR library however they need. 
        // Check to see if we have two tokens in the typeName namespacing
        // keep going until we find a type.
        if (ret == null && typeName.Contains("."))
        {
          string tmpToken = Regex.Split(typeName, @"\.")[0] + ".";
          typeName = typeName.Replace(tmpToken, "");
          ret = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName), false, true);
          if (ret == null)
          {
            try
            {
              // We aren't referencing this type, or the fulltype is not the same in namespacing or something else here.
              // Let's just check the calling assembly.
              Type[] types = targetAssembly.GetTypes();
              if (types != null && types.Length > 0)
              {
                foreach (Type type in types)
                {
                  ret = Type.GetType(string.Format("{0}, {1}",
                    Regex.Split(type.FullName, @"\.")[0] + "." + typeName
                    , assemblyName), false, true);

                  if (ret != null) { break; }
                }
              }
            }
            catch (Exception) { }
          }
        }
        #endregion
        // A type that no rule above finds is the one named, as the formatter would load it; only the types that requests carry pass.
        if (ret == null) { ret = Type.GetType(requestedType, false); }
        if (ret == null || !Allowed(ret)) { throw new SerializationException("A request may not hold the type " + requestedType + "."); }
        return ret;
      }

      // The program's own types, strings, numbers, Guids, enums, drawing and forms values, and generic collections and arrays of them.
      private bool Allowed(Type type)
      {
        if (type.IsArray) { return Allowed(type.GetElementType()); }
        if (type.IsGenericType) { return type.Assembly == typeof(List<>).Assembly && type.Namespace == "System.Collections.Generic" && type.GetGenericArguments().All(Allowed); }
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid) || type == typeof(DateTime) || type == typeof(decimal)
          || type.Assembly == targetAssembly || type.Assembly == typeof(RequestHandler).Assembly
          || type.IsValueType && (type.Assembly == typeof(System.Drawing.Size).Assembly || type.Assembly == typeof(Form).Assembly);
      }
    }
    /// <summary>
    /// Request is a class returned to a remote lib to deserialize. Class name, and namespace must match including any nested classes internally in both Client and host.
    /// </summary>
    [Serializable]
    public class Request
    {
      public enum State { Query, Comment, Complete }
      public Guid id;
      public string tag;
      public object query;
      public object reply;
      public object conversationCallback;
      State state;

      public Request.State GetState() { return state; }

      public Request(object query, string tag)
      {
        id = Guid.NewGuid();
        this.tag = tag;
        this.query = query;
      }

      public void Reply(object reply, bool conversationComplete = false)
      {
        this.reply = reply;
        state = conversationComplete ? State.Complete : State.Comment;
      }

      public void Update(Request r)
      {
        object thisReply = reply = r.reply;
        bool isComplete = r.GetState() == Request.State.Complete;
        if (conversationCallback != null) tsk(() => ((Action<object, bool>)conversationCallback)(thisReply, isComplete));
      }
    }

  }
}
