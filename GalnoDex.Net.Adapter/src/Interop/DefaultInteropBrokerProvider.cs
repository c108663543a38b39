using GalnoDex.Net.Adapter.Channels;
using System.Text.Json.Nodes;

namespace GalnoDex.Net.Adapter.Interop
{
	/// <summary>
	/// Default provider with six fixed colour groups. It accepts every connection.
	/// </summary>
	public class DefaultInteropBrokerProvider : IInteropBrokerProvider
	{
		/// <summary>
		/// The context groups to be displayed in the viewable component.
		/// Note: There is a default provider for a quick start where you may set your own if
		/// necessary to have a custom viewable component.
		/// </summary>
		private ContextGroupInfo[] contextGroups = new ContextGroupInfo[] {
			new ContextGroupInfo() {
				// Id and display name use the same string. Color is a hex RGB value for the
				// viewable component.
				Id = "green",
				DisplayMetadata = new DisplayMetadata(){
					Name = "green",
					Color = "#00CC88"
				}
			},
			new ContextGroupInfo() {
				Id = "purple",
				DisplayMetadata = new DisplayMetadata(){
					Name = "purple",
					Color = "#8C61FF"
				}
			},
			new ContextGroupInfo() {
				Id = "orange",
				DisplayMetadata = new DisplayMetadata(){
					Name = "orange",
					Color = "#FF8C4C"
				}
			},
			new ContextGroupInfo() {
				Id = "red",
				DisplayMetadata = new DisplayMetadata(){
					Name = "red",
					Color = "#FF5E60"
				}
			},
			new ContextGroupInfo() {
				Id = "pink",
				DisplayMetadata = new DisplayMetadata(){
					Name = "pink",
					Color = "#FF8FB8"
				}
			},
			new ContextGroupInfo() {
				Id = "yellow",
				DisplayMetadata = new DisplayMetadata(){
					Name = "yellow",
					Color = "#E9FF8F"
				}
			}
		};

		public ContextGroupInfo[] GetContextGroups()
		{
			// Returns the same array every time, so a change made by one caller is seen by all
			// later callers.
			return contextGroups;
		}

		public bool IsConnectionAuthorized(ChannelEndpoint clientIdentity, JsonNode connectionPayload)
		{
			// Accepts any client, whatever its identity or payload.
			return true;
		}
	}
}
