// Stand-in for Android's start of the app: the device loads it, then reads one command a line from standard input.
Android.Device.Run(System.Reflection.Assembly.Load("FullDicomConverter.Android"), System.Console.In, System.Console.Out);
