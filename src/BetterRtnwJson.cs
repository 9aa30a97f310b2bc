/*
 * Builds the System.Text.Json metadata that lets a serializer context read and write three types:
 * Settings, LegacyPatchedState and Modification. Each Create_ method first asks whether the
 * options carry a converter registered at runtime for the type. If none is found, it assembles
 * object metadata from a creator lambda, a property initializer and a constructor-parameter list,
 * and then binds the result to this context. The properties of these types are init-only, so
 * deserializing collects values into an argument array that the creator unpacks by fixed
 * positions. Serializing runs through handlers that write each property straight to a
 * Utf8JsonWriter and skip null reference members.
 */
#nullable disable annotations

namespace BetterRTNW
{
    internal sealed partial class BetterRtnwJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns the metadata the serializer uses for Settings, and is called with the options
        /// the context is resolving against.
        /// </summary>
        private
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BetterRTNW.InstallState.Settings> Create_Settings(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter for Settings registered in the options at runtime wins over everything
            // built here, so that branch only stamps the resolver and returns.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BetterRTNW.InstallState.Settings>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BetterRTNW.InstallState.Settings> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BetterRTNW.InstallState.Settings> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BetterRTNW.InstallState.Settings>
                {
                    // No parameterless creator is offered, so every Settings instance the
                    // deserializer builds comes from the parameterized lambda below, with args[0]
                    // cast to the string map and args[1] to the ActivePack map.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BetterRTNW.InstallState.Settings() {GameRoots = (global::System.Collections.Generic.Dictionary<string, string>)args[0], ActivePacks = (global::System.Collections.Generic.Dictionary<string, global::BetterRTNW.ActivePack>)args[1]},
                    PropertyMetadataInitializer = _ => SettingsPropInit(options),
                    ConstructorParameterMetadataInitializer = SettingsCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BetterRTNW.InstallState.Settings).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = SettingsSerializeHandler
                };
                // CreateObjectInfo combines the creator, the property and parameter lists and the
                // fast serialize handler into one JsonTypeInfo tied to these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Leaving NumberHandling at its default (null) lets the number handling set on the
                // options apply to this type.
                jsonTypeInfo.NumberHandling = default;
            }
            // Set on both branches, so even a type info that came from a runtime converter reports
            // this context as its resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes the two Settings properties in the same order as SettingsCtorParamInit, so
        /// index 0 is GameRoots and index 1 is ActivePacks.
        /// </summary>
        private
        static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SettingsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.Dictionary<string, string>>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, string>>
            {
                // The getter reads GameRoots for serializing, but the setter always throws
                // InvalidOperationException because the property is init-only; values reach the
                // object only through the creator's argument array.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BetterRTNW.InstallState.Settings),
                Converter = null,
                Getter = static obj => ((global::BetterRTNW.InstallState.Settings)obj).GameRoots,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException($"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GameRoots",
                JsonPropertyName = null,
                AttributeProviderFactory =
                    static () => typeof(global::BetterRTNW.InstallState.Settings).GetProperty("GameRoots", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.Dictionary<string, string>), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            });
            // Marking get and set as non-nullable lets the serializer reject null for GameRoots
            // when the options are set to respect nullable annotations.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            // ActivePacks follows the same pattern as GameRoots: readable for output, with a
            // throwing setter because it can only be set through the creator.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.Dictionary<string, global::BetterRTNW.ActivePack>>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, global::BetterRTNW.ActivePack>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BetterRTNW.InstallState.Settings),
                Converter = null,
                Getter = static obj => ((global::BetterRTNW.InstallState.Settings)obj).ActivePacks,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException($"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ActivePacks",
                JsonPropertyName = null,
                AttributeProviderFactory =
                    static () => typeof(global::BetterRTNW.InstallState.Settings).GetProperty("ActivePacks", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.Dictionary<string, global::BetterRTNW.ActivePack>), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            });
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            return properties;
        }
        /// <summary>
        /// Writes a Settings object directly, without consulting the property metadata.
        /// </summary>
        private void SettingsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BetterRTNW.InstallState.Settings value)
        {
            // A null Settings becomes a JSON null literal rather than an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            {
                // A null GameRoots map is left out entirely instead of being written as null, so
                // the output object can have zero, one or two members.
                global::System.Collections.Generic.Dictionary<string, string> __value_GameRoots = ((global::BetterRTNW.InstallState.Settings)value).GameRoots;
                if (__value_GameRoots is not null)
                {
                    // The key written comes from the PropName_gameRoots field, not from the
                    // "GameRoots" string in the metadata, so renaming one does not rename the
                    // other.
                    writer.WritePropertyName(PropName_gameRoots);
                    // The map's entries are written by a dedicated handler for string-to-string
                    // dictionaries.
                    DictionaryStringStringSerializeHandler(writer, __value_GameRoots);
                }
            }
            {
                // ActivePacks gets the same null check, and when present its entries go to the
                // ActivePack dictionary handler.
                global::System.Collections.Generic.Dictionary<string, global::BetterRTNW.ActivePack> __value_ActivePacks = ((global::BetterRTNW.InstallState.Settings)value).ActivePacks;
                if (__value_ActivePacks is not null)
                {
                    writer.WritePropertyName(PropName_activePacks);
                    DictionaryStringActivePackSerializeHandler(writer, __value_ActivePacks);
                }
            }
            // Closes the object opened above; every path past the null check reaches this line, so
            // the writer is left balanced.
            writer.WriteEndObject();
        }
        /// <summary>
        /// Maps argument slots to properties: Position 0 is GameRoots and Position 1 is
        /// ActivePacks, matching args[0] and args[1] in the creator, so reordering either list
        /// breaks the casts.
        /// </summary>
        private
        static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] SettingsCtorParamInit() => [
            new()
                {
                    // IsMemberInitializer marks these slots as values for init-only properties set
                    // in an object initializer, not real constructor parameters, since the creator
                    // calls the empty constructor.
                    Name = "GameRoots",
                    ParameterType = typeof(global::System.Collections.Generic.Dictionary<string, string>),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                    new()
                {
                    Name = "ActivePacks",
                    ParameterType = typeof(global::System.Collections.Generic.Dictionary<string, global::BetterRTNW.ActivePack>),
                    Position = 1,
                    IsNullable = false,
                    IsMemberInitializer = true
                }];

        /// <summary>
        /// Builds metadata for LegacyPatchedState the same way as Settings, but with four members,
        /// all of them marked required.
        /// </summary>
        private
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BetterRTNW.LegacyPatchedState> Create_LegacyPatchedState(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter registered at runtime for LegacyPatchedState takes priority over the
            // metadata assembled below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BetterRTNW.LegacyPatchedState>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BetterRTNW.LegacyPatchedState> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BetterRTNW.LegacyPatchedState> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BetterRTNW.LegacyPatchedState>
                {
                    // The creator unpacks four slots: args[0] to the hash string, args[1] unboxed
                    // to long, and args[2] and args[3] to PatchAsset; a slot holding the wrong
                    // boxed type throws InvalidCastException.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BetterRTNW.LegacyPatchedState() {SourceSha256 = (string)args[0], SourceSize = (long)args[1], ToCurrent = (global::BetterRTNW.PatchAsset)args[2], ToOriginal = (global::BetterRTNW.PatchAsset)args[3]},
                    PropertyMetadataInitializer = _ => LegacyPatchedStatePropInit(options),
                    ConstructorParameterMetadataInitializer = LegacyPatchedStateCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BetterRTNW.LegacyPatchedState).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = LegacyPatchedStateSerializeHandler
                };
                // Same assembly step as for Settings, tied to the options passed in.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            // Set whether or not a runtime converter was found.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private
        static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LegacyPatchedStatePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Four entries, ordered to match LegacyPatchedStateCtorParamInit and the creator's
            // argument indexes.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BetterRTNW.LegacyPatchedState),
                Converter = null,
                Getter = static obj => ((global::BetterRTNW.LegacyPatchedState)obj).SourceSha256,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException($"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SourceSha256",
                JsonPropertyName = null,
                AttributeProviderFactory =
                    static () => typeof(global::BetterRTNW.LegacyPatchedState).GetProperty("SourceSha256", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            });
            // Required means deserializing fails if the JSON has no SourceSha256 member; unlike
            // Settings, none of these four members may be absent.
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            // SourceSize is a long, so it has no nullability flags, only the required flag set
            // after it.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BetterRTNW.LegacyPatchedState),
                Converter = null,
                Getter = static obj => ((global::BetterRTNW.LegacyPatchedState)obj).SourceSize,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException($"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SourceSize",
                JsonPropertyName = null,
                AttributeProviderFactory =
                    static () => typeof(global::BetterRTNW.LegacyPatchedState).GetProperty("SourceSize", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            });
            // A JSON object without SourceSize is rejected even though a long could default to
            // zero.
            properties[1].IsRequired = true;
            // ToCurrent and ToOriginal share the PatchAsset type, and each has its own getter plus
            // a setter that throws for the same init-only reason.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::BetterRTNW.PatchAsset>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::BetterRTNW.PatchAsset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BetterRTNW.LegacyPatchedState),
                Converter = null,
                Getter = static obj => ((global::BetterRTNW.LegacyPatchedState)obj).ToCurrent,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException($"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ToCurrent",
                JsonPropertyName = null,
                AttributeProviderFactory =
                    static () => typeof(global::BetterRTNW.LegacyPatchedState).GetProperty("ToCurrent", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::BetterRTNW.PatchAsset), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            });
            // Required and non-nullable, so ToCurrent must be present, and it can be refused as
            // null when the options respect nullable annotations.
            properties[2].IsRequired = true;
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            // ToOriginal repeats the ToCurrent settings at index 3.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::BetterRTNW.PatchAsset>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::BetterRTNW.PatchAsset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BetterRTNW.LegacyPatchedState),
                Converter = null,
                Getter = static obj => ((global::BetterRTNW.LegacyPatchedState)obj).ToOriginal,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException($"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ToOriginal",
                JsonPropertyName = null,
                AttributeProviderFactory =
                    static () => typeof(global::BetterRTNW.LegacyPatchedState).GetProperty("ToOriginal", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::BetterRTNW.PatchAsset), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            });
            properties[3].IsRequired = true;
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            return properties;
        }
        /// <summary>
        /// Writes LegacyPatchedState directly, in the order hash, size, ToCurrent, ToOriginal.
        /// </summary>
        private void LegacyPatchedStateSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BetterRTNW.LegacyPatchedState value)
        {
            // A null instance is written as JSON null.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            {
                string __value_SourceSha256 = ((global::BetterRTNW.LegacyPatchedState)value).SourceSha256;
                // A null hash string is skipped rather than written as null, so the output can
                // lack a member that deserializing requires.
                if (__value_SourceSha256 != null)
                {
                    writer.WriteString(PropName_sourceSha256, __value_SourceSha256);
                }
            }
            // The size has no null check because long cannot be null; a size of 0 is still written
            // as the number 0.
            writer.WriteNumber(PropName_sourceSize, ((global::BetterRTNW.LegacyPatchedState)value).SourceSize);
            {
                global::BetterRTNW.PatchAsset __value_ToCurrent = ((global::BetterRTNW.LegacyPatchedState)value).ToCurrent;
                // Each PatchAsset is written as a nested object by PatchAssetSerializeHandler, and
                // only when it is not null.
                if (__value_ToCurrent is not null)
                {
                    writer.WritePropertyName(PropName_toCurrent);
                    PatchAssetSerializeHandler(writer, __value_ToCurrent);
                }
            }
            {
                // Same handling as ToCurrent, under the PropName_toOriginal key.
                global::BetterRTNW.PatchAsset __value_ToOriginal = ((global::BetterRTNW.LegacyPatchedState)value).ToOriginal;
                if (__value_ToOriginal is not null)
                {
                    writer.WritePropertyName(PropName_toOriginal);
                    PatchAssetSerializeHandler(writer, __value_ToOriginal);
                }
            }
            writer.WriteEndObject();
        }
        /// <summary>
        /// Slot positions 0 to 3 must line up with args[0] to args[3] in the LegacyPatchedState
        /// creator.
        /// </summary>
        private
        static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LegacyPatchedStateCtorParamInit() => [
            new()
                {
                    // All four slots are member initializers with non-nullable types, matching the
                    // property flags set in LegacyPatchedStatePropInit.
                    Name = "SourceSha256",
                    ParameterType = typeof(string),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                    new()
                {
                    Name = "SourceSize",
                    ParameterType = typeof(long),
                    Position = 1,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                    new()
                {
                    Name = "ToCurrent",
                    ParameterType = typeof(global::BetterRTNW.PatchAsset),
                    Position = 2,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                    new()
                {
                    Name = "ToOriginal",
                    ParameterType = typeof(global::BetterRTNW.PatchAsset),
                    Position = 3,
                    IsNullable = false,
                    IsMemberInitializer = true
                }];

        /// <summary>
        /// Builds metadata for Modification following the same steps as the other two types.
        /// </summary>
        private
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BetterRTNW.Modification> Create_Modification(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter registered in the options at runtime for Modification replaces this
            // metadata.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BetterRTNW.Modification>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BetterRTNW.Modification> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BetterRTNW.Modification> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BetterRTNW.Modification>
                {
                    // Nine slots feed the initializer: args[3] is unboxed to bool and args[5] to a
                    // nullable bool, so Hidden can hold null while DefaultEnabled cannot, and
                    // Files and SourceDiffs are cast to read-only lists.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BetterRTNW.Modification() {Id = (string)args[0], Name = (string)args[1], Description = (string)args[2], DefaultEnabled = (bool)args[3], Files = (global::System.Collections.Generic.IReadOnlyList<global::BetterRTNW.FilePatch>)args[4], Hidden = (global::System.Nullable<bool>)args[5], Loader = (string)args[6], StatePath = (string)args[7], SourceDiffs = (global::System.Collections.Generic.IReadOnlyList<global::BetterRTNW.SourceDiff>)args[8]},
                    PropertyMetadataInitializer = _ => ModificationPropInit(options),
                    ConstructorParameterMetadataInitializer = ModificationCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BetterRTNW.Modification).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = ModificationSerializeHandler
                };
                // Creates the type info from the Modification creator, its property and parameter
                // lists and its serialize handler.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // The options' number handling applies, as it does for the other two types.
                jsonTypeInfo.NumberHandling = default;
            }
            // Binds the Modification metadata to this context before returning it, on both
            // branches.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
