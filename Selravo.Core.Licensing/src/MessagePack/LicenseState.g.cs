using System;
using System.Collections.Generic;
using MessagePack;
using Selravo.Core.Licensing;
namespace MessagePack
{
 internal class GeneratedMessagePackResolver : IFormatterResolver
 {
   private GeneratedMessagePackResolver() { }

   public global::MessagePack.Formatters.IMessagePackFormatter<T> GetFormatter<T>()
   {
     return MessagePack.GeneratedMessagePackResolver.FormatterCache<T>.Formatter;
   }

  public static readonly IFormatterResolver Instance = new GeneratedMessagePackResolver();
  private static class FormatterCache<T>
  {
    internal static readonly global::MessagePack.Formatters.IMessagePackFormatter<T> Formatter;
    static FormatterCache()
    {
      var f = MessagePack.GeneratedMessagePackResolver.GeneratedMessagePackResolverGetFormatterHelper.GetFormatter(typeof(T));
      if (f != null)
      {
        Formatter = (global::MessagePack.Formatters.IMessagePackFormatter<T>)f;
      }
    }
  }
  private static class GeneratedMessagePackResolverGetFormatterHelper
  {
    private static readonly global::System.Collections.Generic.Dictionary<global::System.Type, int> closedTypeLookup = new global::System.Collections.Generic.Dictionary<global::System.Type, int>(5)
    {
      { typeof(global::System.Collections.Generic.Dictionary<string, global::Selravo.Core.Licensing.RateAccumulatorEnt>), 0 },
      { typeof(global::Selravo.Core.Licensing.InstanceInfo), 1 },
      { typeof(global::Selravo.Core.Licensing.LicenseAnchorEnt), 2 },
      { typeof(global::Selravo.Core.Licensing.LicenseStateEnt), 3 },
      { typeof(global::Selravo.Core.Licensing.RateAccumulatorEnt), 4 },
    };

    internal static object GetFormatter(global::System.Type t)
    {
      int key;
      if (closedTypeLookup.TryGetValue(t, out key))
      {
        switch (key)
        {
        case 0: return new global::MessagePack.Formatters.DictionaryFormatter<string, global::Selravo.Core.Licensing.RateAccumulatorEnt>();
        case 1: return new MessagePack.GeneratedMessagePackResolver.Selravo.Core.Licensing.InstanceInfoFormatter();
        case 2: return new MessagePack.GeneratedMessagePackResolver.Selravo.Core.Licensing.LicenseAnchorEntFormatter();
        case 3: return new MessagePack.GeneratedMessagePackResolver.Selravo.Core.Licensing.LicenseStateEntFormatter();
        case 4: return new MessagePack.GeneratedMessagePackResolver.Selravo.Core.Licensing.RateAccumulatorEntFormatter();
        default: return null;
        }
      }
      else
      {
        return null;
      }
    }
  }

  internal class Selravo
  {
  internal class Core
  {
  internal class Licensing
  {

  internal sealed class InstanceInfoFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Selravo.Core.Licensing.InstanceInfo>
  {

      public void Serialize(ref MessagePackWriter writer, global::Selravo.Core.Licensing.InstanceInfo value, global::MessagePack.MessagePackSerializerOptions options)
      {
        var formatterResolver = options.Resolver;
          writer.WriteArrayHeader(5);
      formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Serialize(ref writer, value.Created, options);
      formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Key, options);
      formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Name, options);
      formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Description, options);
      formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Version, options);
  }

      public global::Selravo.Core.Licensing.InstanceInfo Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
      {
        if (reader.TryReadNil())
        {
          throw new global::System.InvalidOperationException("typecode is null, struct not supported");
        }

        options.Security.DepthStep(ref reader);
        var formatterResolver = options.Resolver;
        var length = reader.ReadArrayHeader();
        var __Created__ = default(global::System.DateTime);
        var __Key__ = default(string);
        var __Name__ = default(string);
        var __Description__ = default(string);
        var __Version__ = default(string);

        for (int i = 0; i < length; i++)
        {
          switch (i)
          {
            case 0:
              __Created__ = formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Deserialize(ref reader, options);
              break;
            case 1:
              __Key__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
              break;
            case 2:
              __Name__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
              break;
            case 3:
              __Description__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
              break;
            case 4:
              __Version__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
              break;
            default:
              reader.Skip();
              break;
          }
        }

        var ____result = new global::Selravo.Core.Licensing.InstanceInfo();
        ____result.Created = __Created__;
        ____result.Key = __Key__;
        ____result.Name = __Name__;
        ____result.Description = __Description__;
        ____result.Version = __Version__;
        reader.Depth--;
        return ____result;
      }
  }

  internal sealed class LicenseAnchorEntFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Selravo.Core.Licensing.LicenseAnchorEnt>
  {

      public void Serialize(ref MessagePackWriter writer, global::Selravo.Core.Licensing.LicenseAnchorEnt value, global::MessagePack.MessagePackSerializerOptions options)
      {
        var formatterResolver = options.Resolver;
          writer.WriteArrayHeader(1);
      formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Serialize(ref writer, value.AnchorUtc, options);
  }

      public global::Selravo.Core.Licensing.LicenseAnchorEnt Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
      {
        if (reader.TryReadNil())
        {
          throw new global::System.InvalidOperationException("typecode is null, struct not supported");
        }

        options.Security.DepthStep(ref reader);
        var formatterResolver = options.Resolver;
        var length = reader.ReadArrayHeader();
        var __AnchorUtc__ = default(global::System.DateTime);

        for (int i = 0; i < length; i++)
        {
          switch (i)
          {
            case 0:
              __AnchorUtc__ = formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Deserialize(ref reader, options);
              break;
            default:
              reader.Skip();
              break;
          }
        }

        var ____result = new global::Selravo.Core.Licensing.LicenseAnchorEnt();
        ____result.AnchorUtc = __AnchorUtc__;
        reader.Depth--;
        return ____result;
      }
  }

  internal sealed class LicenseStateEntFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Selravo.Core.Licensing.LicenseStateEnt>
  {

      public void Serialize(ref MessagePackWriter writer, global::Selravo.Core.Licensing.LicenseStateEnt value, global::MessagePack.MessagePackSerializerOptions options)
      {
        var formatterResolver = options.Resolver;
          writer.WriteArrayHeader(2);
      formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Serialize(ref writer, value.LastSeenUtc, options);
      formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<string, global::Selravo.Core.Licensing.RateAccumulatorEnt>>().Serialize(ref writer, value.Accumulators, options);
  }

      public global::Selravo.Core.Licensing.LicenseStateEnt Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
      {
        if (reader.TryReadNil())
        {
          throw new global::System.InvalidOperationException("typecode is null, struct not supported");
        }

        options.Security.DepthStep(ref reader);
        var formatterResolver = options.Resolver;
        var length = reader.ReadArrayHeader();
        var __LastSeenUtc__ = default(global::System.DateTime);
        var __Accumulators__ = default(global::System.Collections.Generic.Dictionary<string, global::Selravo.Core.Licensing.RateAccumulatorEnt>);

        for (int i = 0; i < length; i++)
        {
          switch (i)
          {
            case 0:
              __LastSeenUtc__ = formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Deserialize(ref reader, options);
              break;
            case 1:
              __Accumulators__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<string, global::Selravo.Core.Licensing.RateAccumulatorEnt>>().Deserialize(ref reader, options);
              break;
            default:
              reader.Skip();
              break;
          }
        }

        var ____result = new global::Selravo.Core.Licensing.LicenseStateEnt();
        ____result.LastSeenUtc = __LastSeenUtc__;
        ____result.Accumulators = __Accumulators__;
        reader.Depth--;
        return ____result;
      }
  }

  internal sealed class RateAccumulatorEntFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Selravo.Core.Licensing.RateAccumulatorEnt>
  {

      public void Serialize(ref MessagePackWriter writer, global::Selravo.Core.Licensing.RateAccumulatorEnt value, global::MessagePack.MessagePackSerializerOptions options)
      {
        var formatterResolver = options.Resolver;
          writer.WriteArrayHeader(2);
      formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Serialize(ref writer, value.WindowStart, options);
      writer.Write(value.Value);
  }

      public global::Selravo.Core.Licensing.RateAccumulatorEnt Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
      {
        if (reader.TryReadNil())
        {
          throw new global::System.InvalidOperationException("typecode is null, struct not supported");
        }

        options.Security.DepthStep(ref reader);
        var formatterResolver = options.Resolver;
        var length = reader.ReadArrayHeader();
        var __WindowStart__ = default(global::System.DateTime);
        var __Value__ = default(double);

        for (int i = 0; i < length; i++)
        {
          switch (i)
          {
            case 0:
              __WindowStart__ = formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Deserialize(ref reader, options);
              break;
            case 1:
              __Value__ = reader.ReadDouble();
              break;
            default:
              reader.Skip();
              break;
          }
        }

        var ____result = new global::Selravo.Core.Licensing.RateAccumulatorEnt();
        ____result.WindowStart = __WindowStart__;
        ____result.Value = __Value__;
        reader.Depth--;
        return ____result;
      }
  }

  }
  }
  }
}
}
