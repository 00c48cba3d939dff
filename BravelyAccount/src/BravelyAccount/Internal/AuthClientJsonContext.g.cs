#pragma warning disable CS8669
#pragma warning disable SYSLIB1100
#pragma warning disable SYSLIB1101
namespace BravelyAccount.Internal
{
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "8.0.15.2219")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.ExchangeRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.RefreshRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.CheckoutRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.SubscriptionPortalRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.AppDataTokenRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.AppDataTokenResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.CreateCodeRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.CreateCodeResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.StartTrialRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.StartTrialV2Request))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.ExtendTrialRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.TrialEnvelopeWire))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.TrialStatus))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.OnboardingPassRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.OnboardingPassWire))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.OnboardingPassState))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.SelfClaimRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.SelfClaimWire))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.DownloadEmailRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.TrialGrantWire))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.ClaimConsumeRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.ClaimConsumeWire))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.ClaimWire))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.ClaimsPolicyWire))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.ErrorBody))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.RedeemInstallTokenRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.CreateInstallTokenRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.RevokeInstallTokenRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.RevokeInstallTokenResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.InstallTokenListWire))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.BravelyInstallTokenSummary))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.BravelyCreatedInstallToken))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Internal.BasResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.BravelyAccount))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.EntitlementSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.ActiveEntitlementDetail))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.AccountEntitlements))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.AppEntitlement))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.CheckoutSessionResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.SubscriptionPortalResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BravelyAccount.Entitlement))]
    internal sealed partial class AuthClientJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BravelyAccount.Internal.RedeemInstallTokenRequest> Create_RedeemInstallTokenRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BravelyAccount.Internal.RedeemInstallTokenRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BravelyAccount.Internal.RedeemInstallTokenRequest> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BravelyAccount.Internal.RedeemInstallTokenRequest> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BravelyAccount.Internal.RedeemInstallTokenRequest((string)args[0], (string)args[1], (string)args[2], (string)args[3], (string)args[4]),
                    PropertyMetadataInitializer = _ => RedeemInstallTokenRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = RedeemInstallTokenRequestCtorParamInit,
                    SerializeHandler = RedeemInstallTokenRequestSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::BravelyAccount.Internal.RedeemInstallTokenRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RedeemInstallTokenRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BravelyAccount.Internal.RedeemInstallTokenRequest),
                Converter = null,
                Getter = static obj => ((global::BravelyAccount.Internal.RedeemInstallTokenRequest)obj).Token,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Token",
                JsonPropertyName = "token"
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BravelyAccount.Internal.RedeemInstallTokenRequest),
                Converter = null,
                Getter = static obj => ((global::BravelyAccount.Internal.RedeemInstallTokenRequest)obj).AppSlug,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AppSlug",
                JsonPropertyName = "app_slug"
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BravelyAccount.Internal.RedeemInstallTokenRequest),
                Converter = null,
                Getter = static obj => ((global::BravelyAccount.Internal.RedeemInstallTokenRequest)obj).Platform,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Platform",
                JsonPropertyName = "platform"
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BravelyAccount.Internal.RedeemInstallTokenRequest),
                Converter = null,
                Getter = static obj => ((global::BravelyAccount.Internal.RedeemInstallTokenRequest)obj).CodeChallenge,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CodeChallenge",
                JsonPropertyName = "code_challenge"
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BravelyAccount.Internal.RedeemInstallTokenRequest),
                Converter = null,
                Getter = static obj => ((global::BravelyAccount.Internal.RedeemInstallTokenRequest)obj).CodeChallengeMethod,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CodeChallengeMethod",
                JsonPropertyName = "code_challenge_method"
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

            return properties;
        }

        private void RedeemInstallTokenRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BravelyAccount.Internal.RedeemInstallTokenRequest? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_token, value.Token);
            writer.WriteString(PropName_app_slug, value.AppSlug);
            writer.WriteString(PropName_platform, value.Platform);
            writer.WriteString(PropName_code_challenge, value.CodeChallenge);
            writer.WriteString(PropName_code_challenge_method, value.CodeChallengeMethod);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] RedeemInstallTokenRequestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Token",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "AppSlug",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "Platform",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "CodeChallenge",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "CodeChallengeMethod",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BravelyAccount.Internal.RefreshRequest> RefreshRequest
        {
            get => _RefreshRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BravelyAccount.Internal.RefreshRequest>)Options.GetTypeInfo(typeof(global::BravelyAccount.Internal.RefreshRequest));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BravelyAccount.Internal.RefreshRequest> Create_RefreshRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BravelyAccount.Internal.RefreshRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BravelyAccount.Internal.RefreshRequest> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BravelyAccount.Internal.RefreshRequest> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BravelyAccount.Internal.RefreshRequest((string)args[0], (string)args[1], (string)args[2]),
                    PropertyMetadataInitializer = _ => RefreshRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = RefreshRequestCtorParamInit,
                    SerializeHandler = RefreshRequestSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::BravelyAccount.Internal.RefreshRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RefreshRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BravelyAccount.Internal.RefreshRequest),
                Converter = null,
                Getter = static obj => ((global::BravelyAccount.Internal.RefreshRequest)obj).AppSlug,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AppSlug",
                JsonPropertyName = "app_slug"
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BravelyAccount.Internal.RefreshRequest),
                Converter = null,
                Getter = static obj => ((global::BravelyAccount.Internal.RefreshRequest)obj).RefreshToken,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RefreshToken",
                JsonPropertyName = "refresh_token"
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BravelyAccount.Internal.RefreshRequest),
                Converter = null,
                Getter = static obj => ((global::BravelyAccount.Internal.RefreshRequest)obj).ClientVersion,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ClientVersion",
                JsonPropertyName = "client_version"
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            return properties;
        }

        private void RefreshRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BravelyAccount.Internal.RefreshRequest? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_app_slug, value.AppSlug);
            writer.WriteString(PropName_refresh_token, value.RefreshToken);
            writer.WriteString(PropName_client_version, value.ClientVersion);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] RefreshRequestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "AppSlug",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "RefreshToken",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "ClientVersion",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BravelyAccount.Internal.RevokeInstallTokenRequest> RevokeInstallTokenRequest
        {
            get => _RevokeInstallTokenRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BravelyAccount.Internal.RevokeInstallTokenRequest>)Options.GetTypeInfo(typeof(global::BravelyAccount.Internal.RevokeInstallTokenRequest));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BravelyAccount.Internal.RevokeInstallTokenRequest> Create_RevokeInstallTokenRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BravelyAccount.Internal.RevokeInstallTokenRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BravelyAccount.Internal.RevokeInstallTokenRequest> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BravelyAccount.Internal.RevokeInstallTokenRequest> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BravelyAccount.Internal.RevokeInstallTokenRequest((string?)args[0], (bool?)args[1]),
                    PropertyMetadataInitializer = _ => RevokeInstallTokenRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = RevokeInstallTokenRequestCtorParamInit,
                    SerializeHandler = RevokeInstallTokenRequestSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::BravelyAccount.Internal.RevokeInstallTokenRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RevokeInstallTokenRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BravelyAccount.Internal.RevokeInstallTokenRequest),
                Converter = null,
                Getter = static obj => ((global::BravelyAccount.Internal.RevokeInstallTokenRequest)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = "id"
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<bool>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BravelyAccount.Internal.RevokeInstallTokenRequest),
                Converter = null,
                Getter = static obj => ((global::BravelyAccount.Internal.RevokeInstallTokenRequest)obj).All,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "All",
                JsonPropertyName = "all"
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<bool>>(options, info1);

            return properties;
        }

        private void RevokeInstallTokenRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BravelyAccount.Internal.RevokeInstallTokenRequest? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            if (value.Id is not null)
            {
                writer.WriteString(PropName_id, value.Id);
            }

            if (value.All is global::System.Boolean __value_All)
            {
                writer.WritePropertyName(PropName_all);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_All, NullableBoolean);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] RevokeInstallTokenRequestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "All",
                ParameterType = typeof(global::System.Nullable<bool>),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BravelyAccount.Internal.RevokeInstallTokenResponse> RevokeInstallTokenResponse
        {
            get => _RevokeInstallTokenResponse ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BravelyAccount.Internal.RevokeInstallTokenResponse>)Options.GetTypeInfo(typeof(global::BravelyAccount.Internal.RevokeInstallTokenResponse));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BravelyAccount.Internal.RevokeInstallTokenResponse> Create_RevokeInstallTokenResponse(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BravelyAccount.Internal.RevokeInstallTokenResponse>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BravelyAccount.Internal.RevokeInstallTokenResponse> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BravelyAccount.Internal.RevokeInstallTokenResponse> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BravelyAccount.Internal.RevokeInstallTokenResponse((bool?)args[0], (int?)args[1]),
                    PropertyMetadataInitializer = _ => RevokeInstallTokenResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = RevokeInstallTokenResponseCtorParamInit,
                    SerializeHandler = RevokeInstallTokenResponseSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::BravelyAccount.Internal.RevokeInstallTokenResponse>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS8669
#pragma warning restore SYSLIB1100
#pragma warning restore SYSLIB1101
