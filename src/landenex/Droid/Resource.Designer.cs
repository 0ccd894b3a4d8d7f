#pragma warning disable 1591

namespace landenex.Droid {
	
	
	public partial class Resource {
		public partial class Drawable {
			
			public const int app_icon = 2131165185;
			
			public const int ic_outline_mark_email_unread_24px = 2131165184;
			
			private Drawable() {
			}
		}
		
		public partial class Layout {
			
			public const int Tabbar = 2131427328;
			
			public const int Toolbar = 2131427329;
			
			private Layout() {
			}
		}
		
		public partial class Style {
			
			public const int MainTheme = 2131951616;
			
			private Style() {
			}
		}
		
		public partial class Styleable {
			
			private Styleable() {
			}
		}
		
		public class Xml {
			public const int file_paths = 2131886080;
			
			public const int image_share_filepaths = 2131886081;
			
			public const int standalone_badge = 2131886082;
			
			public const int standalone_badge_gravity_bottom_end = 2131886083;
			
			public const int standalone_badge_gravity_bottom_start = 2131886084;
			
			public const int standalone_badge_gravity_top_start = 2131886085;
			
			public const int standalone_badge_offset = 2131886086;
			
			public const int strings = 2131886087;
			
			public const int xamarin_essentials_fileprovider_file_paths = 2131886088;
			
			static Xml() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Xml() {
			}
		}
	}
}
#pragma warning restore 1591
