// Stand-in for the ReactiveUI.Fody weaver (outside code): turns [Reactive] auto-properties into RaiseAndSetIfChanged setters.
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace ReactiveUI.Fody
{
    /// <summary>
    /// Rewrites the setter of every [Reactive] auto-property of a ReactiveObject (an IReactiveObject) to
    /// <c>this.RaiseAndSetIfChanged(ref backingField, value, "Name")</c>.
    /// </summary>
    public class ModuleWeaver : BaseModuleWeaver
    {
        private const string ReactiveAttributeName = "ReactiveUI.Fody.Helpers.ReactiveAttribute";
        private const string ReactiveObjectInterfaceName = "ReactiveUI.IReactiveObject";

        /// <summary>
        /// Only [Reactive] properties are rewritten here. The ReactiveUI.Fody weaver also turns
        /// [ObservableAsProperty] properties into reads from an ObservableAsPropertyHelper and
        /// wires up [ReactiveDependency] properties, and this stub leaves both kinds of property as
        /// they are.
        /// </summary>
        public override void Execute()
        {
            var raiseAndSet = ModuleDefinition.ImportReference(
                FindTypeDefinition("ReactiveUI.IReactiveObjectExtensions").Methods.Single(m => m.Name == "RaiseAndSetIfChanged"));

            foreach (var type in ModuleDefinition.GetTypes())
            {
                foreach (var property in type.Properties.Where(p => p.CustomAttributes.Any(a => a.AttributeType.FullName == ReactiveAttributeName)))
                {
                    if (!IsReactiveObject(type))
                    {
                        WriteInfo($"{type.FullName}.{property.Name}: the type is no IReactiveObject, the property is left as it is");
                        continue;
                    }

                    var field = type.Fields.SingleOrDefault(f => f.Name == $"<{property.Name}>k__BackingField");
                    if (field == null || property.SetMethod == null)
                    {
                        WriteError($"{type.FullName}.{property.Name}: [Reactive] needs an auto-property with a setter", property.GetMethod);
                        continue;
                    }

                    WeaveSetter(type, property, field, raiseAndSet);
                }
            }
        }

        public override IEnumerable<string> GetAssembliesForScanning()
        {
            yield return "ReactiveUI";
        }

        /// <summary>The setter's new body: this.RaiseAndSetIfChanged&lt;TObj, TRet&gt;(ref backingField, value, "Name").</summary>
        private void WeaveSetter(TypeDefinition type, PropertyDefinition property, FieldDefinition field, MethodReference raiseAndSet)
        {
            var call = new GenericInstanceMethod(raiseAndSet);
            call.GenericArguments.Add(type);
            call.GenericArguments.Add(property.PropertyType);

            var body = property.SetMethod.Body;
            body.Instructions.Clear();
            body.ExceptionHandlers.Clear();
            body.Variables.Clear();
            var il = body.GetILProcessor();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldflda, field);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldstr, property.Name);
            il.Emit(OpCodes.Call, ModuleDefinition.ImportReference(call));
            il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ret);
        }

        /// <summary>Whether the type or one of its base types implements IReactiveObject.</summary>
        private static bool IsReactiveObject(TypeDefinition type)
        {
            for (var current = type; current != null; current = current.BaseType?.Resolve())
            {
                if (current.Interfaces.Any(i => i.InterfaceType.FullName == ReactiveObjectInterfaceName))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
