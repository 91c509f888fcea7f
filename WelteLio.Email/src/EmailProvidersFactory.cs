/*
 * Provides one shared EmailProvidersFactory, created on first access of Factory, whose persistence
 * and HTML converter are filled in by ExtensionManager composition.
 */
using System.ComponentModel.Composition;

using WelteLio.Email.Persistence;
using WelteLio.Email.Utils;
using WelteLio.Utils;

namespace WelteLio.Email
{
	public class EmailProvidersFactory
	{
		public static EmailProvidersFactory Factory
		{ get { return NestedFactory.Nested; } }

		public EmailProvidersFactory()
		{
			ExtensionManager.ComposePartsFor(this);
			// Falls back to DefaultHtmlConverter when composition supplies none, which
			// AllowDefault on the import permits.
			if(HtmlConverter== null)
				HtmlConverter = new DefaultHtmlConverter();
		}

		[Import]
		public IEmailPersistence EmailPersistence { get; set; }

		[Import(AllowDefault = true)]
		public IHtmlConverter HtmlConverter { get; set; }

		static class NestedFactory
		{
			internal static EmailProvidersFactory Nested
			{
				get;
				private set;
			}

			static NestedFactory()
			{
				Nested = new EmailProvidersFactory();
			}
		}
	}
}
