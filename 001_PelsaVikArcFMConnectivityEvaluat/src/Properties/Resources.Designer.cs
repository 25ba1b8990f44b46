using System;

namespace PelsaVik.ArcFMConnectivityEvaluator.Properties {
    /// resources Designer Code behind
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }

        /// <summary />
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("PelsaVik.ArcFMConnectivityEvaluator.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary />
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>Looks up a localized string similar to About</summary>
        public static string About_Label
		{
			get
			{
				return ResourceManager.GetString("About_Label", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Privacy</summary>
        public static string About_Privacy
		{
			get
			{
				return ResourceManager.GetString("About_Privacy", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Login Test</summary>
        public static string AboutLoginTest
		{
			get
			{
				return ResourceManager.GetString("AboutLoginTest", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Version {0}.{1}.{2}</summary>
        public static string AboutProductViewModel_Version
		{
			get
			{
				return ResourceManager.GetString("AboutProductViewModel_Version", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to All</summary>
        public static string All_Label
		{
			get
			{
				return ResourceManager.GetString("All_Label", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to All Services</summary>
        public static string AllServices_Header
		{
			get
			{
				return ResourceManager.GetString("AllServices_Header", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Select an application and test its Primary, Secondary, and CU services.</summary>
        public static string AllServices_Instructions
		{
			get
			{
				return ResourceManager.GetString("AllServices_Instructions", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Select an application and test its API Gateway services.</summary>
        public static string AllServicesAppGateWay_Instructions
		{
			get
			{
				return ResourceManager.GetString("AllServicesAppGateWay_Instructions", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to API Gateway Services</summary>
        public static string AllServicesAppGatway_Header
		{
			get
			{
				return ResourceManager.GetString("AllServicesAppGatway_Header", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Legacy Test Services</summary>
        public static string AllServicesLegacy_Header
		{
			get
			{
				return ResourceManager.GetString("AllServicesLegacy_Header", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to AMQP Outbound</summary>
        public static string AllServicesReport_AMQPOutbound
		{
			get
			{
				return ResourceManager.GetString("AllServicesReport_AMQPOutbound", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to AMQP Websocket</summary>
        public static string AllServicesReport_AMQPWebsocketInfo
		{
			get
			{
				return ResourceManager.GetString("AllServicesReport_AMQPWebsocketInfo", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to HTTP(S)</summary>
        public static string AllServicesReport_HTTPInfo
		{
			get
			{
				return ResourceManager.GetString("AllServicesReport_HTTPInfo", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Service Bus</summary>
        public static string AllServicesReport_ServiceBusInfo
		{
			get
			{
				return ResourceManager.GetString("AllServicesReport_ServiceBusInfo", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to TCP</summary>
        public static string AllServicesReport_TCPInfo
		{
			get
			{
				return ResourceManager.GetString("AllServicesReport_TCPInfo", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to URL</summary>
        public static string AllServicesReport_URLInfo
		{
			get
			{
				return ResourceManager.GetString("AllServicesReport_URLInfo", resourceCulture);
			}
		}

        /// <summary>Looks up the localized about text with a year placeholder.</summary>
        public static string ArcFMServicesAbout
		{
			get
			{
				return ResourceManager.GetString("ArcFMServicesAbout", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string describing the storage account URL or SAS token for the Azure Function.</summary>
        public static string AzureFunctions_Url
		{
			get
			{
				return ResourceManager.GetString("AzureFunctions_Url", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Checking for Updates</summary>
        public static string Checking_Updates
		{
			get
			{
				return ResourceManager.GetString("Checking_Updates", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Close</summary>
        public static string Close_Text
		{
			get
			{
				return ResourceManager.GetString("Close_Text", resourceCulture);
			}
		}

        /// <summary>Looks up the localized copyright information.</summary>
        public static string Copyright_Information
		{
			get
			{
				return ResourceManager.GetString("Copyright_Information", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Deep Link Processing Failed!</summary>
        public static string DeepLinkProcessing_Failed
		{
			get
			{
				return ResourceManager.GetString("DeepLinkProcessing_Failed", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Select an application and test its Designer services</summary>
        public static string Designer_Instructions
		{
			get
			{
				return ResourceManager.GetString("Designer_Instructions", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Select an application and test its Designer Storage services.</summary>
        public static string DesignStorage_Instructions
		{
			get
			{
				return ResourceManager.GetString("DesignStorage_Instructions", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Select an application and test its DHFC Catalog services.</summary>
        public static string DHFC_Instructions
		{
			get
			{
				return ResourceManager.GetString("DHFC_Instructions", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Display All Products</summary>
        public static string DisplayAllProducts_ToolTip
		{
			get
			{
				return ResourceManager.GetString("DisplayAllProducts_ToolTip", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Select an application and test its Edge services</summary>
        public static string EdgeService_Instructions
		{
			get
			{
				return ResourceManager.GetString("EdgeService_Instructions", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Select an application and test its Editor services</summary>
        public static string Editor_Instructions
		{
			get
			{
				return ResourceManager.GetString("Editor_Instructions", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Error Checking for Updates</summary>
        public static string ErrorCheckingForAppUpdate
		{
			get
			{
				return ResourceManager.GetString("ErrorCheckingForAppUpdate", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to we Expect a full response in 10 minutes, please contact us if you do not receive one within that time.  You will get another Outlook email when all tests are complete</summary>
        public static string Exception_TimeOut
		{
			get
			{
				return ResourceManager.GetString("Exception_TimeOut", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Filter By</summary>
        public static string Filter_Label
		{
			get
			{
				return ResourceManager.GetString("Filter_Label", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to The ArcFM Connect has been Initialized.  Only done on first use</summary>
        public static string Initialize_First_Use
		{
			get
			{
				return ResourceManager.GetString("Initialize_First_Use", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Select an application and test its API Gateway services.</summary>
        public static string Label_ApplicationGatewayInstructions
		{
			get
			{
				return ResourceManager.GetString("Label_ApplicationGatewayInstructions", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to API Gateway</summary>
        public static string Label_GateWay
		{
			get
			{
				return ResourceManager.GetString("Label_GateWay", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Open Logs Folder</summary>
        public static string Label_OpenLogsFolder
		{
			get
			{
				return ResourceManager.GetString("Label_OpenLogsFolder", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Legacy</summary>
        public static string Label_OtherServices
		{
			get
			{
				return ResourceManager.GetString("Label_OtherServices", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Primary</summary>
        public static string Label_PrimaryServices
		{
			get
			{
				return ResourceManager.GetString("Label_PrimaryServices", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Use Dev Tenancy &amp; Auth0</summary>
        public static string Label_UsedevTenancyService
		{
			get
			{
				return ResourceManager.GetString("Label_UsedevTenancyService", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Select an application and test its Login Service</summary>
        public static string Login_Instructions
		{
			get
			{
				return ResourceManager.GetString("Login_Instructions", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Logout</summary>
        public static string Logout_ToolTip
		{
			get
			{
				return ResourceManager.GetString("Logout_ToolTip", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Select an application and test its Mark Up services</summary>
        public static string Markup_Instructions
		{
			get
			{
				return ResourceManager.GetString("Markup_Instructions", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Select an application and test its MarkupTools services</summary>
        public static string MarkupTools_Instructions
		{
			get
			{
				return ResourceManager.GetString("MarkupTools_Instructions", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Select an application and test its Mobile services</summary>
        public static string Mobile_Instructions
		{
			get
			{
				return ResourceManager.GetString("Mobile_Instructions", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Select an application and test its Mobile Sync services</summary>
        public static string MobileSync_Instructions
		{
			get
			{
				return ResourceManager.GetString("MobileSync_Instructions", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to More Information</summary>
        public static string MoreInformation
		{
			get
			{
				return ResourceManager.GetString("MoreInformation", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Run All Next Tests</summary>
        public static string Next_Tests
		{
			get
			{
				return ResourceManager.GetString("Next_Tests", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Production</summary>
        public static string Only_Production_Label
		{
			get
			{
				return ResourceManager.GetString("Only_Production_Label", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Open Logs Folder</summary>
        public static string Open_Logs_Folder
		{
			get
			{
				return ResourceManager.GetString("Open_Logs_Folder", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Organization Name</summary>
        public static string OrganizationName_Label
		{
			get
			{
				return ResourceManager.GetString("OrganizationName_Label", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Plugin Feed</summary>
        public static string Plugin_Feed
		{
			get
			{
				return ResourceManager.GetString("Plugin_Feed", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Run All Previous Tests</summary>
        public static string Previous_Tests
		{
			get
			{
				return ResourceManager.GetString("Previous_Tests", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to ArcFM Connect</summary>
        public static string Product_Name
		{
			get
			{
				return ResourceManager.GetString("Product_Name", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Production</summary>
        public static string Production_Label
		{
			get
			{
				return ResourceManager.GetString("Production_Label", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to ArcFM Web Server Services</summary>
        public static string ProductLabel
		{
			get
			{
				return ResourceManager.GetString("ProductLabel", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Restart Failed!  Starting from the Original Installer</summary>
        public static string Restart_Failed
		{
			get
			{
				return ResourceManager.GetString("Restart_Failed", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Restart</summary>
        public static string Restart_Text
		{
			get
			{
				return ResourceManager.GetString("Restart_Text", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to search</summary>
        public static string Search_Text
		{
			get
			{
				return ResourceManager.GetString("Search_Text", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Select a Protocol</summary>
        public static string Select_A_Protocol
		{
			get
			{
				return ResourceManager.GetString("Select_A_Protocol", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Select an Application</summary>
        public static string Select_An_Application
		{
			get
			{
				return ResourceManager.GetString("Select_An_Application", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Send Test Message</summary>
        public static string Send_Test_Message_Label
		{
			get
			{
				return ResourceManager.GetString("Send_Test_Message_Label", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Test the AMQP Outbound communication with Service Bus. 
        /// Select a Protocol:</summary>
        public static string ServiceBus_Amqp_Instructions
		{
			get
			{
				return ResourceManager.GetString("ServiceBus_Amqp_Instructions", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Test the Web Socket Outbound communication with Service Bus.
        /// Select a Protocol: </summary>
        public static string ServiceBus_AmqpWebsockets_Instructions
		{
			get
			{
				return ResourceManager.GetString("ServiceBus_AmqpWebsockets_Instructions", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Awaiting Test Results...</summary>
        public static string ServiceBus_AwaitingTestResults
		{
			get
			{
				return ResourceManager.GetString("ServiceBus_AwaitingTestResults", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Connected</summary>
        public static string ServiceBus_Connected
		{
			get
			{
				return ResourceManager.GetString("ServiceBus_Connected", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Test the AMQP Outbound communication with Service Bus.
        /// Select a Protocol:</summary>
        public static string ServiceBus_Http_Instructions
		{
			get
			{
				return ResourceManager.GetString("ServiceBus_Http_Instructions", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Start the Web Socket Outbound and TCP Outbound communication with Service Bus.</summary>
        public static string ServiceBus_Initialize
		{
			get
			{
				return ResourceManager.GetString("ServiceBus_Initialize", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Recieve Failed</summary>
        public static string ServiceBus_RecieveFailed
		{
			get
			{
				return ResourceManager.GetString("ServiceBus_RecieveFailed", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Failed - Retrieve Connection Info</summary>
        public static string ServiceBus_RetrieveConnectionInfoFailed
		{
			get
			{
				return ResourceManager.GetString("ServiceBus_RetrieveConnectionInfoFailed", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Failed - Retrieve Connection Info ( {0} )</summary>
        public static string ServiceBus_RetrieveConnectionInfoFailed_Format
		{
			get
			{
				return ResourceManager.GetString("ServiceBus_RetrieveConnectionInfoFailed_Format", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Send Failed</summary>
        public static string ServiceBus_SendFailed
		{
			get
			{
				return ResourceManager.GetString("ServiceBus_SendFailed", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Sending message ( {0} )</summary>
        public static string ServiceBus_SendingMessage_Format
		{
			get
			{
				return ResourceManager.GetString("ServiceBus_SendingMessage_Format", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Results will be emailed HERE</summary>
        public static string ServiceBus_SendTestResults
		{
			get
			{
				return ResourceManager.GetString("ServiceBus_SendTestResults", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Start Attempt Failed ( {0} )</summary>
        public static string ServiceBus_StartAttemptFailed_Format
		{
			get
			{
				return ResourceManager.GetString("ServiceBus_StartAttemptFailed_Format", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Started</summary>
        public static string ServiceBus_Started
		{
			get
			{
				return ResourceManager.GetString("ServiceBus_Started", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Start Failed</summary>
        public static string ServiceBus_StartFailed
		{
			get
			{
				return ResourceManager.GetString("ServiceBus_StartFailed", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Start Failed ( {0} )</summary>
        public static string ServiceBus_StartFailed_Format
		{
			get
			{
				return ResourceManager.GetString("ServiceBus_StartFailed_Format", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Starting</summary>
        public static string ServiceBus_Starting
		{
			get
			{
				return ResourceManager.GetString("ServiceBus_Starting", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Success! Message received from ServiceBus ( {0})</summary>
        public static string ServiceBus_Success_Format
		{
			get
			{
				return ResourceManager.GetString("ServiceBus_Success_Format", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Test the Web Socket Outbound and Tcp Outbound communication with Service Bus.
        /// Select a Protocol:</summary>
        public static string ServiceBus_Tcp_Instructions
		{
			get
			{
				return ResourceManager.GetString("ServiceBus_Tcp_Instructions", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Service Bus Services</summary>
        public static string ServiceBusViewModel_Header
		{
			get
			{
				return ResourceManager.GetString("ServiceBusViewModel_Header", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Access</summary>
        public static string ServiceDisplayName_Access
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_Access", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to AllServices</summary>
        public static string ServiceDisplayName_AllServices
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_AllServices", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to AllServices AppGateway</summary>
        public static string ServiceDisplayName_AllServicesAllServicesAppGateWay
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_AllServicesAllServicesAppGateWay", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Application Insights</summary>
        public static string ServiceDisplayName_ApplicationInsights
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_ApplicationInsights", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Auth0</summary>
        public static string ServiceDisplayName_Auth0
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_Auth0", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Catalog</summary>
        public static string ServiceDisplayName_Catalog
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_Catalog", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Communication</summary>
        public static string ServiceDisplayName_Communication
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_Communication", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to CU</summary>
        public static string ServiceDisplayName_CuService
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_CuService", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to DesignerCoordination</summary>
        public static string ServiceDisplayName_DesignerCoordination
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_DesignerCoordination", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Designer Storage</summary>
        public static string ServiceDisplayName_DesignerStorage
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_DesignerStorage", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to DHFC Catalog</summary>
        public static string ServiceDisplayName_DHFCCatalog
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_DHFCCatalog", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Editor</summary>
        public static string ServiceDisplayName_Editor
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_Editor", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to KVStorage</summary>
        public static string ServiceDisplayName_KvStorage
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_KvStorage", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Mapping</summary>
        public static string ServiceDisplayName_Mapping
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_Mapping", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to MobileSync</summary>
        public static string ServiceDisplayName_MobileSync
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_MobileSync", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Monitoring</summary>
        public static string ServiceDisplayName_Monitoring
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_Monitoring", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to NamedSearch</summary>
        public static string ServiceDisplayName_NamedSearch
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_NamedSearch", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to PrintTemplatesService</summary>
        public static string ServiceDisplayName_PrintTemplatesService
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_PrintTemplatesService", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Redlining</summary>
        public static string ServiceDisplayName_Redlining
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_Redlining", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Service Bus</summary>
        public static string ServiceDisplayName_ServiceBus
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_ServiceBus", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to ServiceBusManagement</summary>
        public static string ServiceDisplayName_ServiceBusManagement
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_ServiceBusManagement", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to SessionManager</summary>
        public static string ServiceDisplayName_SessionManager
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_SessionManager", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to TaskServices</summary>
        public static string ServiceDisplayName_TaskServices
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_TaskServices", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Tenancy</summary>
        public static string ServiceDisplayName_Tenancy
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_Tenancy", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to User Agent</summary>
        public static string ServiceDisplayName_UserAgent
		{
			get
			{
				return ResourceManager.GetString("ServiceDisplayName_UserAgent", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Signature Validation Failed! Continuing, for now!</summary>
        public static string SignatureValidationFailed
		{
			get
			{
				return ResourceManager.GetString("SignatureValidationFailed", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Select an application and test its Solution Center services</summary>
        public static string SolutionCenter_Instructions
		{
			get
			{
				return ResourceManager.GetString("SolutionCenter_Instructions", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Start White List</summary>
        public static string StartWhiteList_Text
		{
			get
			{
				return ResourceManager.GetString("StartWhiteList_Text", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Run All Tests</summary>
        public static string Test_All_Label
		{
			get
			{
				return ResourceManager.GetString("Test_All_Label", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Test ArcFM Connect Logging</summary>
        public static string Test_Logging_Label
		{
			get
			{
				return ResourceManager.GetString("Test_Logging_Label", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Click to Post test log entries in the logs folder {0}</summary>
        public static string Test_Logging_ToolTip
		{
			get
			{
				return ResourceManager.GetString("Test_Logging_ToolTip", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Test Service Bus</summary>
        public static string Test_Service_Bus_Label
		{
			get
			{
				return ResourceManager.GetString("Test_Service_Bus_Label", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Test</summary>
        public static string Test_Service_Label
		{
			get
			{
				return ResourceManager.GetString("Test_Service_Label", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Testing ({0}) </summary>
        public static string TestingStatus_Format
		{
			get
			{
				return ResourceManager.GetString("TestingStatus_Format", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Cancelled</summary>
        public static string TestResultEnum_Cancelled
		{
			get
			{
				return ResourceManager.GetString("TestResultEnum_Cancelled", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Failed</summary>
        public static string TestResultEnum_Failed
		{
			get
			{
				return ResourceManager.GetString("TestResultEnum_Failed", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Not Tested</summary>
        public static string TestResultEnum_NotTested
		{
			get
			{
				return ResourceManager.GetString("TestResultEnum_NotTested", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Succeeded</summary>
        public static string TestResultEnum_Succeeded
		{
			get
			{
				return ResourceManager.GetString("TestResultEnum_Succeeded", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string describing the storage account URL or SAS token for the tile package.</summary>
        public static string TilePackageStorage_Url
		{
			get
			{
				return ResourceManager.GetString("TilePackageStorage_Url", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Update in progress...</summary>
        public static string Update_InProgress
		{
			get
			{
				return ResourceManager.GetString("Update_InProgress", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Update has been applied.  Restarting now...</summary>
        public static string UpdateAppliedRestarting_Label
		{
			get
			{
				return ResourceManager.GetString("UpdateAppliedRestarting_Label", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Update Available!</summary>
        public static string UpdateAvailable_Tooltip
		{
			get
			{
				return ResourceManager.GetString("UpdateAvailable_Tooltip", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Downloading the update.</summary>
        public static string UpdateFound_Label
		{
			get
			{
				return ResourceManager.GetString("UpdateFound_Label", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Release Notes</summary>
        public static string UpdateStageView_ReleaseNotes_Hyperlink
		{
			get
			{
				return ResourceManager.GetString("UpdateStageView_ReleaseNotes_Hyperlink", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Software Update Available</summary>
        public static string UpdateStageView_SoftwareUpdate_Label
		{
			get
			{
				return ResourceManager.GetString("UpdateStageView_SoftwareUpdate_Label", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Yes; No; Cancel</summary>
        public static string UpdateStageView_Update_Text
		{
			get
			{
				return ResourceManager.GetString("UpdateStageView_Update_Text", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to ArcFM Connect application was unable to be upgraded to the latest version 2.0.0.0!</summary>
        public static string Upgrade_Error
		{
			get
			{
				return ResourceManager.GetString("Upgrade_Error", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Upgrading the ArcFM Connect application!  Restarting now...</summary>
        public static string Upgrade_InProgress
		{
			get
			{
				return ResourceManager.GetString("Upgrade_InProgress", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string describing the storage account URL or SAS token for the upgrade package.</summary>
        public static string Upgrade_Url
		{
			get
			{
				return ResourceManager.GetString("Upgrade_Url", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Failed! ( {0} )</summary>
        public static string WebService_Failed_Format
		{
			get
			{
				return ResourceManager.GetString("WebService_Failed_Format", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Success! ( {0} )</summary>
        public static string WebService_Success_Format
		{
			get
			{
				return ResourceManager.GetString("WebService_Success_Format", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to IP</summary>
        public static string WebServiceReport_IP
		{
			get
			{
				return ResourceManager.GetString("WebServiceReport_IP", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Service Name</summary>
        public static string WebServiceReport_ServiceName
		{
			get
			{
				return ResourceManager.GetString("WebServiceReport_ServiceName", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to ArcFM Connect {0} Web Service Evaluation Results</summary>
        public static string WebServiceReport_Subject_Format
		{
			get
			{
				return ResourceManager.GetString("WebServiceReport_Subject_Format", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Test Case</summary>
        public static string WebServiceReport_TestCases
		{
			get
			{
				return ResourceManager.GetString("WebServiceReport_TestCases", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Test Status</summary>
        public static string WebServiceReport_TestStatus
		{
			get
			{
				return ResourceManager.GetString("WebServiceReport_TestStatus", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to ArcFM Connect Web Service Evaluation Results</summary>
        public static string WebServiceReport_Title
		{
			get
			{
				return ResourceManager.GetString("WebServiceReport_Title", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to URL</summary>
        public static string WebServiceReport_URL
		{
			get
			{
				return ResourceManager.GetString("WebServiceReport_URL", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Failed</summary>
        public static string WebServices_Failed
		{
			get
			{
				return ResourceManager.GetString("WebServices_Failed", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Select and run any test from the Tests below. {0}</summary>
        public static string WebServices_Instructions_Format
		{
			get
			{
				return ResourceManager.GetString("WebServices_Instructions_Format", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Open Reports Location</summary>
        public static string WebServices_OpenReportsLocation
		{
			get
			{
				return ResourceManager.GetString("WebServices_OpenReportsLocation", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Open All Services Report</summary>
        public static string WebServices_OpenServicesReport
		{
			get
			{
				return ResourceManager.GetString("WebServices_OpenServicesReport", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Open Test Report</summary>
        public static string WebServices_OpenTestReport
		{
			get
			{
				return ResourceManager.GetString("WebServices_OpenTestReport", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Success</summary>
        public static string WebServices_Success
		{
			get
			{
				return ResourceManager.GetString("WebServices_Success", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Test All</summary>
        public static string WebServices_TestAll
		{
			get
			{
				return ResourceManager.GetString("WebServices_TestAll", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Test Services</summary>
        public static string WebServicesLegacyViewModel_Header
		{
			get
			{
				return ResourceManager.GetString("WebServicesLegacyViewModel_Header", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Web Services</summary>
        public static string WebServicesViewModel_Header
		{
			get
			{
				return ResourceManager.GetString("WebServicesViewModel_Header", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to White List</summary>
        public static string White_List_Label
		{
			get
			{
				return ResourceManager.GetString("White_List_Label", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Select an application and test its WorkflowRunner services</summary>
        public static string WorkflowRunner_Instructions
		{
			get
			{
				return ResourceManager.GetString("WorkflowRunner_Instructions", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Editor logo</summary>
        public static string EditorAppLogoPath
		{
			get
			{
				return ResourceManager.GetString("EditorAppLogoPath", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Markup logo</summary>
        public static string MarkupAppLogoPath
		{
			get
			{
				return ResourceManager.GetString("MarkupAppLogoPath", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Mobile logo</summary>
        public static string MobileAppLogoPath
		{
			get
			{
				return ResourceManager.GetString("MobileAppLogoPath", resourceCulture);
			}
		}

        /// <summary>Looks up a localized string similar to Solution Center logo</summary>
        public static string SolutionCenterAppLogoPath
		{
			get
			{
				return ResourceManager.GetString("SolutionCenterAppLogoPath", resourceCulture);
			}
		}
    }
}
