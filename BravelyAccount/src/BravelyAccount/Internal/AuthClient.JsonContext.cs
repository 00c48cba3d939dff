/*
 * Supplies System.Text.Json contract metadata and fast-path writers for ActiveEntitlementDetail,
 * AppEntitlement and BasResponse. For each type, a Create_ method first defers to any converter
 * registered at runtime on the options. Otherwise it builds JsonObjectInfoValues from three parts:
 * a parameterized creator lambda, a property initializer and a constructor-parameter initializer.
 * It then marks this context as the originating resolver. Property initializers map CLR names to
 * JSON names and flag required members. Serialize handlers write each object straight to a
 * Utf8JsonWriter using cached PropName_ fields, and nested values go to sibling handlers or
 * registered type infos.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace BravelyAccount.Internal;

internal sealed partial class AuthClientJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Builds the property list for ActiveEntitlementDetail in declaration order. During
    /// deserialization, constructor parameters from ActiveEntitlementDetailCtorParamInit are
    /// matched to these entries by PropertyName, not by JSON name, so the two lists must agree on
    /// names.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ActiveEntitlementDetailPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The array length must equal the number of entries filled below, which is six. A larger
        // size leaves a null slot, and a smaller one throws IndexOutOfRangeException at the extra
        // assignment.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            // The setter always throws because the property is init-only. On read, values never go
            // through it and instead reach the object as arguments to the parameterized creator.
            // JsonPropertyName "lookup_key" overrides the options' naming policy for this member.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BravelyAccount.ActiveEntitlementDetail),
            Converter = null,
            Getter = static obj => ((global::BravelyAccount.ActiveEntitlementDetail)obj).LookupKey,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "LookupKey",
            JsonPropertyName = "lookup_key"
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // JSON without "lookup_key" fails deserialization with a JsonException instead of leaving
        // LookupKey null.
        properties[0].IsRequired = true;

        // JsonPropertyName is null here, so the wire name comes from "ExpiresAt" and whatever
        // naming policy the options carry.
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BravelyAccount.ActiveEntitlementDetail),
            Converter = null,
            Getter = static obj => ((global::BravelyAccount.ActiveEntitlementDetail)obj).ExpiresAt,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "ExpiresAt",
            JsonPropertyName = null
        };
        // Not marked required. A payload without this property yields a null ExpiresAt.
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset?>(options, info1);

        // A plain bool kept next to the nullable ExpiresAt. When the property is absent from JSON
        // it arrives as false.
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BravelyAccount.ActiveEntitlementDetail),
            Converter = null,
            Getter = static obj => ((global::BravelyAccount.ActiveEntitlementDetail)obj).ExpiresAtKnown,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "ExpiresAtKnown",
            JsonPropertyName = null
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);

        // Nullable bool, so it has three states on the wire: true, false or null. An absent
        // property also ends up null.
        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BravelyAccount.ActiveEntitlementDetail),
            Converter = null,
            Getter = static obj => ((global::BravelyAccount.ActiveEntitlementDetail)obj).WillRenew,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "WillRenew",
            JsonPropertyName = null
        };
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, info3);

        // ProductId and the following Store are optional nullable strings whose wire names come
        // from the naming policy.
        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BravelyAccount.ActiveEntitlementDetail),
            Converter = null,
            Getter = static obj => ((global::BravelyAccount.ActiveEntitlementDetail)obj).ProductId,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "ProductId",
            JsonPropertyName = null
        };
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info4);

        var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BravelyAccount.ActiveEntitlementDetail),
            Converter = null,
            Getter = static obj => ((global::BravelyAccount.ActiveEntitlementDetail)obj).Store,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Store",
            JsonPropertyName = null
        };
        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info5);

        // The returned array is consumed lazily by the metadata system through the
        // PropertyMetadataInitializer delegate, not at context creation.
        return properties;
    }

    /// <summary>
    /// Fast-path writer used when serializing with this context's metadata. It writes all six
    /// members in a fixed order, whatever their values.
    /// </summary>
    private void ActiveEntitlementDetailSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BravelyAccount.ActiveEntitlementDetail? value)
    {
        // A null instance becomes a JSON null literal rather than an empty object.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // Uses the precomputed name for "lookup_key", so the literal must stay in step with
        // JsonPropertyName in the property initializer.
        writer.WriteString(PropName_lookup_key, value.LookupKey);
        // The name is written separately because JsonSerializer.Serialize below emits only a
        // value. Without this call the writer would end up holding a bare value inside an object
        // and throw.
        writer.WritePropertyName(PropName_ExpiresAt);
        // Goes through the NullableDateTimeOffset type info, so both a null and a set timestamp
        // are handled by that contract's converter.
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.ExpiresAt, NullableDateTimeOffset);
        writer.WriteBoolean(PropName_ExpiresAtKnown, value.ExpiresAtKnown);
        writer.WritePropertyName(PropName_WillRenew);
        // Same split as ExpiresAt: name first, then the nullable bool value through the
        // NullableBoolean type info, which may emit null.
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.WillRenew, NullableBoolean);
        writer.WriteString(PropName_ProductId, value.ProductId);
        writer.WriteString(PropName_Store, value.Store);
        // Closes the object opened above; every WriteStartObject must be balanced or the writer
        // rejects further output.
        writer.WriteEndObject();
    }

    /// <summary>
    /// Describes the creator's arguments for ActiveEntitlementDetail. Position N is the index into
    /// the args array, and Name ties each slot to the property entry with the same PropertyName.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ActiveEntitlementDetailCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // Slot 0 receives the required lookup_key value. The remaining slots follow the same
            // order as the property array, with positions 1 to 5.
            Name = "LookupKey",
            ParameterType = typeof(string),
            Position = 0
        },
        new()
        {
            Name = "ExpiresAt",
            ParameterType = typeof(global::System.DateTimeOffset?),
            Position = 1
        },
        new()
        {
            Name = "ExpiresAtKnown",
            ParameterType = typeof(bool),
            Position = 2
        },
        new()
        {
            Name = "WillRenew",
            ParameterType = typeof(bool?),
            Position = 3
        },
        new()
        {
            Name = "ProductId",
            ParameterType = typeof(string),
            Position = 4
        },
        new()
        {
            Name = "Store",
            ParameterType = typeof(string),
            Position = 5
        }
    };

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for <see cref="global::BravelyAccount.AppEntitlement"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BravelyAccount.AppEntitlement> AppEntitlement => _AppEntitlement ?? (_AppEntitlement = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BravelyAccount.AppEntitlement>)Options.GetTypeInfo(typeof(global::BravelyAccount.AppEntitlement)));

    /// <summary>
    /// Returns the metadata for AppEntitlement. The public AppEntitlement accessor reaches it
    /// through Options.GetTypeInfo and caches the result in _AppEntitlement after the first call.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BravelyAccount.AppEntitlement> Create_AppEntitlement(global::System.Text.Json.JsonSerializerOptions options)
    {
        // If the options hold a custom converter for AppEntitlement, its type info is used as is.
        // The object metadata below is skipped, but the resolver is still stamped further down.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::BravelyAccount.AppEntitlement>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BravelyAccount.AppEntitlement> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BravelyAccount.AppEntitlement>
            {
                // ObjectCreator is null because instances are only built from the args array. For
                // example, args[3] is unboxed to bool for Active, and args[5] and args[6] are cast
                // to the nullable Override and Trial.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::BravelyAccount.AppEntitlement() { AppSlug = (string)args[0], DisplayName = (string)args[1], Entitlement = (string)args[2], Active = (bool)args[3], ActiveEntitlements = (global::System.Collections.Generic.IReadOnlyList<string>)args[4], Override = (global::BravelyAccount.EntitlementOverride?)args[5], Trial = (global::BravelyAccount.TrialStatus?)args[6] },
                PropertyMetadataInitializer = _ => AppEntitlementPropInit(options),
                ConstructorParameterMetadataInitializer = AppEntitlementCtorParamInit,
                SerializeHandler = AppEntitlementSerializeHandler
            };

            // CreateObjectInfo combines the creator, both lazy initializers and the serialize
            // handler into one JsonTypeInfo bound to these options.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::BravelyAccount.AppEntitlement>(options, objectInfo);
            // A null NumberHandling means the number handling configured on the options applies to
            // this type.
            jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
        }

        // Records that this context produced the metadata, so the options can tie the type info
        // back to the resolver it came from.
        jsonTypeInfo.OriginatingResolver = this;
        // Both paths end here, whether the metadata was built above or taken from a runtime
        // converter.
        return jsonTypeInfo;
    }

    /// <summary>
    /// Seven entries, one per AppEntitlement member, each with an explicit snake_case JSON name.
    /// Their PropertyName values are what AppEntitlementCtorParamInit must match.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AppEntitlementPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The size must stay at seven, the number of infoN blocks below.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BravelyAccount.AppEntitlement),
            Converter = null,
            Getter = static obj => ((global::BravelyAccount.AppEntitlement)obj).AppSlug,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "AppSlug",
            JsonPropertyName = "app_slug"
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // Deserializing JSON without "app_slug" throws a JsonException.
        properties[0].IsRequired = true;

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BravelyAccount.AppEntitlement),
            Converter = null,
            Getter = static obj => ((global::BravelyAccount.AppEntitlement)obj).DisplayName,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "DisplayName",
            JsonPropertyName = "display_name"
        };
        // DisplayName is not marked required. When "display_name" is missing, args[1] stays null
        // and the creator assigns null to it despite its non-nullable string type.
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BravelyAccount.AppEntitlement),
            Converter = null,
            Getter = static obj => ((global::BravelyAccount.AppEntitlement)obj).Entitlement,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Entitlement",
            JsonPropertyName = "entitlement"
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
        // "entitlement" is required, like "app_slug"; a payload missing either one fails as a
        // whole.
        properties[2].IsRequired = true;

        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BravelyAccount.AppEntitlement),
            Converter = null,
            Getter = static obj => ((global::BravelyAccount.AppEntitlement)obj).Active,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Active",
            JsonPropertyName = "active"
        };
        // An absent "active" leaves args[3] at its default, so Active becomes false.
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);

        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BravelyAccount.AppEntitlement),
            Converter = null,
            Getter = static obj => ((global::BravelyAccount.AppEntitlement)obj).ActiveEntitlements,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "ActiveEntitlements",
            JsonPropertyName = "active_entitlements"
        };
        // The list is optional. If "active_entitlements" is absent, the creator receives null for
        // ActiveEntitlements rather than an empty list.
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>>(options, info4);

        var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::BravelyAccount.EntitlementOverride?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BravelyAccount.AppEntitlement),
            Converter = null,
            Getter = static obj => ((global::BravelyAccount.AppEntitlement)obj).Override,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Override",
            JsonPropertyName = "override"
        };
        // Override is nullable. Both an explicit JSON null and an absent property give a null
        // Override.
        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::BravelyAccount.EntitlementOverride?>(options, info5);

        var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::BravelyAccount.TrialStatus?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BravelyAccount.AppEntitlement),
            Converter = null,
            Getter = static obj => ((global::BravelyAccount.AppEntitlement)obj).Trial,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Trial",
            JsonPropertyName = "trial"
        };
        // Trial follows the same rule as Override: null when it is missing or null on the wire.
        properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::BravelyAccount.TrialStatus?>(options, info6);

        return properties;
    }

    /// <summary>
    /// Writes AppEntitlement with all seven members in a fixed order. The three nested values are
    /// delegated to sibling handlers in this context.
    /// </summary>
    private void AppEntitlementSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BravelyAccount.AppEntitlement? value)
    {
        // A null AppEntitlement is written as JSON null.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // The three strings go out with precomputed names; each literal must match its
        // JsonPropertyName in AppEntitlementPropInit.
        writer.WriteString(PropName_app_slug, value.AppSlug);
        writer.WriteString(PropName_display_name, value.DisplayName);
        writer.WriteString(PropName_entitlement, value.Entitlement);
        writer.WriteBoolean(PropName_active, value.Active);
        // The property name has to come first because the list handler writes only the array
        // value.
        writer.WritePropertyName(PropName_active_entitlements);
        IReadOnlyListStringSerializeHandler(writer, value.ActiveEntitlements);
        writer.WritePropertyName(PropName_override);
        // The override object is written by its own handler under the "override" name written just
        // before.
        EntitlementOverrideSerializeHandler(writer, value.Override);
        writer.WritePropertyName(PropName_trial);
        // Trial is handled the same way as Override; these nested calls must precede
        // WriteEndObject.
        TrialStatusSerializeHandler(writer, value.Trial);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Argument slots for AppEntitlement's creator. Each Position is the args index used in the
    /// object initializer of Create_AppEntitlement, so reordering here without changing that lambda
    /// would cast the wrong values.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AppEntitlementCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // Position 0 is AppSlug, read as args[0]. Likewise DisplayName is args[1] and Trial is
            // args[6].
            Name = "AppSlug",
            ParameterType = typeof(string),
            Position = 0
        },
        new()
        {
            Name = "DisplayName",
            ParameterType = typeof(string),
            Position = 1
        },
        new()
        {
            Name = "Entitlement",
            ParameterType = typeof(string),
            Position = 2
        },
        new()
        {
            Name = "Active",
            ParameterType = typeof(bool),
            Position = 3
        },
        new()
        {
            Name = "ActiveEntitlements",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
            Position = 4
        },
        new()
        {
            Name = "Override",
            ParameterType = typeof(global::BravelyAccount.EntitlementOverride),
            Position = 5
        },
        new()
        {
            Name = "Trial",
            ParameterType = typeof(global::BravelyAccount.TrialStatus),
            Position = 6
        }
    };

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for <see cref="global::BravelyAccount.Internal.BasResponse"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BravelyAccount.Internal.BasResponse> BasResponse => _BasResponse ?? (_BasResponse = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BravelyAccount.Internal.BasResponse>)Options.GetTypeInfo(typeof(global::BravelyAccount.Internal.BasResponse)));

    /// <summary>
    /// Builds the metadata for BasResponse, which is read through the BasResponse accessor and
    /// cached in _BasResponse. It has the same structure as Create_AppEntitlement but with a
    /// sixteen-argument creator.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BravelyAccount.Internal.BasResponse> Create_BasResponse(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A runtime custom converter for BasResponse, if the options have one, takes priority over
        // the object metadata below.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::BravelyAccount.Internal.BasResponse>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BravelyAccount.Internal.BasResponse> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BravelyAccount.Internal.BasResponse>
            {
                // Maps args[0] to args[15] onto init properties. ExpiresAt at args[4] is cast to
                // non-nullable DateTimeOffset, while ExpiresIn at args[5] and AbsoluteExpiresAt at
                // args[6] stay nullable. BravelyLibVersion at args[13] is held as a raw
                // JsonElement, so its structure is not bound to a type.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::BravelyAccount.Internal.BasResponse() { Ok = (bool)args[0], Bas = (string)args[1], SessionToken = (string?)args[2], RefreshToken = (string?)args[3], ExpiresAt = (global::System.DateTimeOffset)args[4], ExpiresIn = (int?)args[5], AbsoluteExpiresAt = (global::System.DateTimeOffset?)args[6], SessionId = (string?)args[7], BravelyAccountId = (string?)args[8], Email = (string)args[9], AppSlug = (string)args[10], Platform = (string)args[11], ActiveEntitlements = (global::System.Collections.Generic.IReadOnlyList<global::BravelyAccount.Entitlement>?)args[12], BravelyLibVersion = (global::System.Text.Json.JsonElement?)args[13], AppDataToken = (string?)args[14], AppDataTokenExpiresAt = (global::System.DateTimeOffset?)args[15] },
                PropertyMetadataInitializer = _ => BasResponsePropInit(options),
                ConstructorParameterMetadataInitializer = BasResponseCtorParamInit,
                SerializeHandler = BasResponseSerializeHandler
            };

            // Combines the BasResponse creator, the lazy BasResponsePropInit and
            // BasResponseCtorParamInit delegates, and BasResponseSerializeHandler into one type
            // info.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::BravelyAccount.Internal.BasResponse>(options, objectInfo);
            // Null NumberHandling leaves numeric fields such as ExpiresIn to the options-level
            // setting.
            jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
        }

        // Stamps this context as the originating resolver on both the converter path and the built
        // path before returning.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
