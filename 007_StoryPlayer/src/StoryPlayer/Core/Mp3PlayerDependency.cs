// Registers the Android MP3 player for DependencyService.Get<IMp3Player>, as the Android project would have it.
[assembly: Xamarin.Forms.Dependency(typeof(StoryPlayer.Core.Mp3Player))]
