namespace cnvs8addin {
	using System;
	using System.Diagnostics;
	using System.Drawing;
	using System.Globalization;
	using System.IO;
	using System.Net;
    using System.Net.Sockets;
	using System.Reflection;
	using System.Text;
    using System.Resources;
	using System.Windows.Forms;
	using System.Collections.Generic;
    using Microsoft.VisualBasic;
	using Extensibility;
	
	using EnvDTE;
	using EnvDTE80;
    using Microsoft.VisualStudio.CommandBars;
    using Microsoft.VisualBasic.Compatibility.VB6;

	/// <summary>The object for implementing an Add-in.</summary>
	/// <seealso class='IDTExtensibility2' />
	public partial class Connect
	{
        // Names and Prompts displayed in File-Tools
    	private const string msApptitle = "Code-Navigator Addin";

        /// <summary>
        /// Flat table with five entries per command: [i] is the command name, [i+2] the button text
        /// and resource key for its images, [i+3] the tooltip. Every loop steps by 5, so the length
        /// must stay a multiple of 5.
        /// </summary>
        private static string[] sCmds = {
                    "codenav", "1", "codenav", "Switch To Code-Navigator", "Switch to Location in Code-Navigator",
                    "retrieve", "2", "retrieve", "Retrieve Selection", "Retrieve Selection",
                    "powergrep", "3", "powergrep", "Powergrep Selection", "Powergrep Selection",
                    "grep", "4", "grep", "Grep Selection", "Grep Selection",
            };

		private const string            appname = "cnvs8addin";
		/// <summary>
		/// QueryStatus and Exec compare full command names against this prefix plus an entry from
		/// sCmds. It must therefore match the prefix the host puts on this add-in's commands.
		/// </summary>
		private const string            appcontext = appname + ".Connect.";

        private ResourceManager         resourceManager = null;
        private CultureInfo             cultureInfo = null;

        //The Packet class is used to receive data from a client.
        public class SocketPacket
        {
            public System.Net.Sockets.Socket    m_currentSocket;

            /// <summary>
            /// One byte per receive, so a multi-byte UTF-8 character always arrives split; the
            /// decoder therefore keeps its state in the field mDecoder rather than being created
            /// per receive.
            /// </summary>
            public byte[]                       dataBuffer = new byte [1];
        }
        //The AsyncCallback for receiving data.
        public AsyncCallback                    pfnWorkerCallBack = null;

        //Main socket for servering the client requests
        private Socket                          m_mainSocket = null;

        //Maximum number of clients to be allowed to connect
        private const int                       MAX_CLIENTS = 10;

        //keeps track of the total number of clients connected
        private int                             m_clientCount = 0;

        //Workersocket for an individual connected client
        private Socket[]                        m_workerSocket = new Socket[MAX_CLIENTS];

        //Port at which commands from Code-Navigator are received
        private int                             mPort = 13695;
        //Port to receive commands Code-Navigator at localhost
        private int                             mCNPort = 13680;
        /// <summary>
        /// mszLine holds the line being received and mszData the completed lines of the current
        /// message. Both, like mDecoder and mdictData, are shared by every connected client, so
        /// clients are expected to send one at a time.
        /// </summary>
        private string                          mszLine = "";
        private string                          mszData = "";
        //Decodes the received bytes; it keeps a character whose bytes arrive in separate receives
        private System.Text.Decoder             mDecoder = System.Text.Encoding.UTF8.GetDecoder();

        //Creates a class which is a dictionary that maps a key to a value. 
        private class                           CNCommand : Dictionary<string, string> {
                                                    public CNCommand() : base()  { }
                                                }
        
        //Creates a new instance of the Dictionar
        CNCommand                               mdictData = new CNCommand();

        //Holds the data related to the data being holded in VB6
        Microsoft.VisualBasic.Collection        mcolStr = new Microsoft.VisualBasic.Collection();

        //Client Socket for sending commands to Code-Navigator
        public Socket                           m_clientSocket = null;

        public AsyncCallback                    m_pfnClientCallBack = null;
        private                                 IAsyncResult m_result;

        private DTE2                            _applicationObject;
        private AddIn                           _addInInstance;

        /// <summary>Implements the constructor for the Add-in object. Place your initialization code within this method.</summary>
        public Connect()
        {
        }

        /// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
		/// <param term='application'>Root object of the host application.</param>
		/// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
		/// <param term='addInInst'>Object representing this Add-in.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{
            _applicationObject = (DTE2) application;
			_addInInstance = (AddIn) addInInst;
			// Everything below, including saving mh_Window, runs only in UISetup mode. In any
			// other load mode mh_Window stays 0, and activation without a document window does
			// nothing.
			if(connectMode == ext_ConnectMode.ext_cm_UISetup) {
                object []               contextGUIDS = new object[] { };

                try {
    				resourceManager = new ResourceManager("cnvs8addin.CommandBar", Assembly.GetExecutingAssembly());
				    cultureInfo = new System.Globalization.CultureInfo(_applicationObject.LocaleID);
                } catch(Exception) {
                }
                Commands2               commands = (Commands2) _applicationObject.Commands;
				CommandBars             commandBars = (CommandBars) _applicationObject.CommandBars;
                CommandBar              applicationToolbar = null;
                //Find our toolbar
                try {
                    // The indexer throws when no bar has this name. The empty catch leaves
                    // applicationToolbar null, so the next block creates it.
                    applicationToolbar = commandBars[ appname ];
                } catch(Exception) {
                }
                //If we didn't find a toolbar then create one.
                try {
                    if(applicationToolbar == null) {
                        applicationToolbar = commandBars.Add(appname, MsoBarPosition.msoBarLeft, false, false);
                        applicationToolbar.Enabled = true;
                        applicationToolbar.Visible = true;
                    }
                } catch(Exception) {
    				MessageBox.Show("Unable to create or find Code-Navigator Addin Toolbar", msApptitle);
                }
				CommandBar              mainMenu = commandBars[ "MenuBar" ];
				CommandBar              toolBox = commandBars[ "Toolbox" ];

                int                     i = 0;
                try {
					System.Windows.Forms.Form	        pfrmTest = new frmCNAddin();
					Color       				        backColor = System.Drawing.SystemColors.MenuBar;
					Color       				        replaceColor = Color.FromArgb(0, 0, 127, 127);
					ImageToPictureDispConverter	        convert;
                    System.Drawing.Icon		            standicon = cnvs8addin.Properties.Resources.cnmask;
                    System.Drawing.Image                retimage = cnvs8addin.Properties.Resources.imgretrieve;
					Bitmap						        bmp = standicon.ToBitmap();

					convert = new ImageToPictureDispConverter();

					for (i = 0; i < sCmds.Length; i+=5) {
					    //Add a command to each command bar.
					    //Add a control for each command to the tools menu
                        EnvDTE.Command			            newCommand = commands.AddNamedCommand2(_addInInstance, sCmds[ i ], sCmds[ i + 2 ], sCmds[ i + 3 ], true, 59, ref contextGUIDS, 
                                                                                        (int)vsCommandStatus.vsCommandStatusSupported + (int)vsCommandStatus.vsCommandStatusEnabled, (int)vsCommandStyle.vsCommandStylePict, 
                                                                                        vsCommandControlType.vsCommandControlTypeButton);
					    if (newCommand != null) {
					        // Controls.Count+1 appends after the existing controls, since
					        // positions are 1-based. If no toolbar was found or created,
					        // applicationToolbar is null here and the outer catch reports it,
					        // skipping BeginConnection.
					        CommandBarButton        commandBarButton = (CommandBarButton)newCommand.AddControl(applicationToolbar, applicationToolbar.Controls.Count+1);

                            System.Drawing.Image    image = (System.Drawing.Image)cnvs8addin.Properties.Resources.ResourceManager.GetObject("img" + sCmds[ i+2 ]);
                            System.Drawing.Icon     swapimage = cnvs8addin.Properties.Resources.codenav;
                            System.Drawing.Icon     icon = (System.Drawing.Icon)cnvs8addin.Properties.Resources.ResourceManager.GetObject(sCmds[ i+2 ]);

                            Bitmap                  bitmp = icon.ToBitmap();
                            Color                   badColor = Color.FromArgb(0, 127, 127);
                            uint                    fullcolor = 0xff007f7f; //$ff007f7f
                            
                            badColor = Color.FromArgb((int)fullcolor);
                            bitmp.MakeTransparent(badColor);

					        // The image resource "img" plus the name (for example "imgcodenav"),
					        // recoloured by CreateTrans, becomes the button picture.
					        commandBarButton.Picture = (stdole.StdPicture)Support.ImageToIPicture(CreateTrans(image, replaceColor, backColor));
				        }
                    }
                    //Set up a server for communication with Code-Navigator.exe
                    BeginConnection();
				} catch(Exception e) {
					MessageBox.Show("Unable to initialize Code-Navigator Addin!\n" + e.Message, msApptitle);
				}
                //Save active window handle
                mh_Window = GetActiveWindow();
			}
		}

        /// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
        /// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
        {
            CloseSockets();
            CloseClientSocket();
        }

        /// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection of Add-ins has changed.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnAddInsUpdate(ref Array custom)
        {
        }

        /// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnStartupComplete(ref Array custom)
        {
            string	                msg = "Unable to startup a communitcation port for cnvs8addin!\n";
            int		                i = 0;

            // Up to five attempts. A bind failure closes the socket and moves to the next port
            // (13695 to 13699 from the initial mPort); any other error retries the same port.
            // After five failures i is 5 and every collected message is shown.
            for(i = 0; i < 5; i++) {
                try {
				    //the socket object
				    m_mainSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				    //Define the Server address and port
				    System.Net.IPAddress   ipAddress = System.Net.IPAddress.Parse("127.0.0.1");
				    // Bound to the loopback address only, so only processes on this machine can
				    // connect.
				    System.Net.IPEndPoint  ipEndPoint = new System.Net.IPEndPoint(ipAddress, mPort);
				    //the file receiving port to listen on
				    m_mainSocket.Bind(ipEndPoint);
				    //start listening...
				    m_mainSocket.Listen(4);
				    //create the call back for any client connections...
				    m_mainSocket.BeginAccept(new System.AsyncCallback(OnClientConnect), null);
                    //inform code-navigator that cncommand.vs is listening
    				UpdateControls(true);
                } catch(System.Net.Sockets.SocketException se) {
						m_mainSocket.Close();
						msg += "\n" + se.Message;
						mPort++;
                        continue;
                } catch(Exception e) {
						msg += "\n" + e.Message;
						continue;
                }
                break;
            }
            if(i >= 5) {
    			MessageBox.Show(msg, msApptitle);
            }
        }

        //=========================================================================================
        // UpdateControls()
		//
        // This subroutine updates the controls...
        //=========================================================================================
        private void UpdateControls(bool listening)
        {   
        }

        //=========================================================================================
        // OnClientConnect()
		//
        // This subroutine checks whether the connection is alive...
        //=========================================================================================
		public void OnClientConnect(IAsyncResult asyn)
		{
		    // Each accepted client takes slot m_clientCount % MAX_CLIENTS, so the eleventh client
		    // reuses slot 0. The count is raised only after WaitForData, so both uses of the index
		    // name the same slot.
		    try {
				//Here we complete/end the BeginAccept() asynchronous call by calling EndAccept() - which 
				//returns the reference to a new Socket object
				m_workerSocket[m_clientCount % MAX_CLIENTS] = m_mainSocket.EndAccept(asyn);

				//Now increment the client count
				WaitForData(m_workerSocket[m_clientCount % MAX_CLIENTS]);
				m_clientCount++;
				string msg = "Client # " + m_clientCount + " connected";

				//Since the main Socket is now free, it can go back and wait for other clients who are attempting to connect
				m_mainSocket.BeginAccept(new System.AsyncCallback(OnClientConnect), null);
		    } catch(ObjectDisposedException) {
				// Closing m_mainSocket completes the pending accept with this exception, so this
				// is the normal path at shutdown and is only logged.
				System.Diagnostics.Debugger.Log(0, "1", "\n OnClientConnection: Socket has been closed\n");
		    } catch(System.Net.Sockets.SocketException se) {
                MessageBox.Show("Lost connection to Code-Navigator, please try again!\n"+ se.Message, msApptitle);
		    }
		}
		
        // Start waiting for data from the client
        public void WaitForData(System.Net.Sockets.Socket soc)
        {
		    try {
				if (pfnWorkerCallBack == null) {
					//Specify the call back function which is to be invoked when there is any write activity by the connected client
					pfnWorkerCallBack = new System.AsyncCallback(OnDataReceived);
				}
				SocketPacket				theSocPkt = new SocketPacket();
				theSocPkt.m_currentSocket = soc;

				//Start receiving any data written by the connected client asynchronously
				soc.BeginReceive(theSocPkt.dataBuffer, 0,theSocPkt.dataBuffer.Length,SocketFlags.None,pfnWorkerCallBack,theSocPkt);
		    } catch(System.Net.Sockets.SocketException se) {
                MessageBox.Show("Unable to estabilish connection channel for Code-Navigator!\n"+ se.Message, msApptitle);
		    }
        }

        // Open a document using Visual Studio.
        private void ExecuteCnCommand()
        {
		    int				        i = 0;
            string                  szText = mszData;
            string []               wholeMessage = szText.Split('\n');

            // mdictData must be empty here or Add throws on "COMMAND". It is cleared at the end of
            // this method and again by OnDataReceived, which also covers a throw part way through.
            mdictData.Add("COMMAND", wholeMessage[0]);
            // The remaining lines alternate key and value. Splitting the trailing '\n' leaves an
            // empty last element, and the Length-1 bound never starts a pair on it. A repeated key
            // keeps its first value.
            for (i = 1; i < wholeMessage.Length-1; i += 2) {
                if (!mdictData.ContainsKey(wholeMessage[ i ]))
                    mdictData.Add(wholeMessage[ i ], wholeMessage[ i + 1 ]);
            }

            int				        Line = 1;
            int				        Column = 1;
            string 			        tmpPosition = "1.0";
            string                  filename = "";
		    // A message without FULLPATH leaves filename null, and the ToLower call below then
		    // throws; the caller shows the exception text.
		    mdictData.TryGetValue("FULLPATH", out filename);
		    mdictData.TryGetValue("POSITION", out tmpPosition);
            if (tmpPosition != null && tmpPosition.IndexOf('.') >= 0) {
                string[]            strTmp = tmpPosition.Split('.');
                Line = Convert.ToInt32(strTmp[ 0 ]);
                Column = Convert.ToInt32(strTmp[ 1 ])+1;
            } else if (tmpPosition != null) {
                Line = Convert.ToInt32(tmpPosition);
            }
            
		    bool							        Done = false;
		    Documents						        Documents = _applicationObject.Documents;
		    EnvDTE.Document 				        vsDocument = null;
		    bool					                ProjectOrSolution = false;
            string[]                                proFiles = {".sln", ".vcproj", ".vbproj", ".vsproj", ".csproj", ".vdproj"};
            // The extension test is case-insensitive, so "App.CSPROJ" counts as a project file.
            foreach(var Item in proFiles) {
			    if (filename.ToLower().EndsWith(Item))
				    ProjectOrSolution = true;
			    if (ProjectOrSolution)
				    break;
            }
            //patch 1 try to add project as project to solution if .vcproj/.csproj or other project file
		    if (ProjectOrSolution)
            {
			    try
                {
				    // Solution.Projects is indexed from 1. FullName is compared exactly and
				    // case-sensitively, so the same file spelled with different case is not
				    // treated as already loaded.
				    for (i = 1; i <= _applicationObject.Solution.Projects.Count; i++)
                    {
					    Project		        SolProject = _applicationObject.Solution.Projects.Item(i);
					    if (SolProject.FullName == filename)
                        {
						    Done = true;
                        }
				    }
				    if (!Done)
					    _applicationObject.Solution.AddFromFile(filename, false);
			    }
                catch(System.Exception e)
                {
				    MessageBox.Show("Unable to open Document [" + filename + "]\n" + e.Message, msApptitle);
				    vsDocument = null;
			    }
            }
            if (!ProjectOrSolution && vsDocument == null) {
    		    //patch 2 non project file so $(application.Documents.Open '{Filename}' 'Auto'
			    vsDocument = Documents.Open(filename, "Auto", false);
            }

            // The caret is moved only for a non-project file opened here. Project and solution
            // files never yield a document, and non-text documents are left as opened.
            if (vsDocument != null && !ProjectOrSolution && !Done) {
                switch(vsDocument.Type) 
                {
			        case "Text" :
					    TextSelection	    vsTextMove = (TextSelection) vsDocument.Selection;
					    if(vsTextMove != null)
						    vsTextMove.MoveTo(Line, Column, false);
				        break;
			        default :
				        break;
		        } //end select
            }

            mdictData.Clear();

            //--- Activate foreground window ---
            long                    win_hwnd, active_hwnd;

            active_hwnd = (long)_applicationObject.ActiveWindow.HWnd;
            // Project files leave vsDocument null, so 0 is passed and cn_bringwindowtotop falls
            // back to the window saved in OnConnection.
            win_hwnd = (vsDocument != null) ? (long)vsDocument.ActiveWindow.HWnd : 0;
            cn_bringwindowtotop(win_hwnd);
        }

        // This is the call back function which will be invoked when the socket
        // detects any client writing of data on the stream
        public void OnDataReceived(IAsyncResult asyn)
        {
		    try {
				SocketPacket			theSockId = (SocketPacket)asyn.AsyncState;
				int					    iRx = 0;
				//end receive...
				iRx = theSockId.m_currentSocket.EndReceive(asyn);
				// One extra slot, because the byte that completes a four-byte UTF-8 sequence
				// yields two UTF-16 chars.
				char[]				    chars = new char[iRx +  1];
				int					    charLen = mDecoder.GetChars(theSockId.dataBuffer, 0, iRx, chars, 0);

            //Process block; ignore \r;
            //append data to current line; if end of line then command and reset;
            for (int i = 0; i < charLen; i++) {
                // Messages arrive as lines ended by '\n', and '\r' is dropped. A non-empty line is
                // appended to mszData with its '\n'; an empty line ends the message and runs it.
                // "open\nFULLPATH\na.cs\nPOSITION\n12.4\n\n" runs once with COMMAND "open".
                if (chars[ i ] == '\n') {
                    if (mszLine.Length == 0) {
                        //No data in line then executed
                        try {
                            ExecuteCnCommand();
                        } catch(Exception e) {
    						MessageBox.Show(e.Message, msApptitle);
                        }
                        // Reset even when the command throws, so a failed message does not carry
                        // over into the next one.
                        mszData = "";
                        mdictData.Clear();
                    }
                    else {
                        mszData = mszData + mszLine + chars[ i ];
                    }
                    mszLine = "";
                    continue;
                }
                if (chars[ i ] == '\r')
                    continue;
                mszLine += chars[ i ];
                }

                // The next receive is posted only after the whole chunk, including any command it
                // ran, has been processed, so nothing more is read from this client while a
                // command executes.
                if (iRx > 0)
                    WaitForData(theSockId.m_currentSocket);
                else    // 0 bytes: the peer has closed the connection, so close ours
                    theSockId.m_currentSocket.Close();
            } catch(ObjectDisposedException ) {
				System.Diagnostics.Debugger.Log(0, "1", "\nOnDataReceived: Socket has been closed\n");
            } catch(System.Net.Sockets.SocketException se) {
                MessageBox.Show("Erros in Communication with Code-Navigator, please try again!\n"+ se.Message, msApptitle);
		    }
        }

        //=========================================================================================
        // CloseSockets()
		//
        // This subroutine closes all client and server sockets...
        //=========================================================================================
        private void CloseSockets()
        {
            // Called from both OnBeginShutdown and OnDisconnection. Worker slots are nulled so the
            // second call skips them, and the loop covers at most MAX_CLIENTS slots.
            if(m_mainSocket != null)
		    {
			    m_mainSocket.Close();
		    }
		    for (int i = 0; i < m_clientCount && i < MAX_CLIENTS; i++)
		    {
                if(m_workerSocket[ i ] != null)
			    {
				    m_workerSocket[ i ].Close();
					m_workerSocket[ i ] = null;
			    }
	        }
        }
        
        /// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnBeginShutdown(ref Array custom)
        {
            CloseSockets();
        }

				
		/// <summary>Implements the QueryStatus method of the IDTCommandTarget interface. This is called when the command's availability is updated</summary>
		/// <param term='commandName'>The name of the command to determine state for.</param>
		/// <param term='neededText'>Text that is needed for the command.</param>
		/// <param term='status'>The state of the command in the user interface.</param>
		/// <param term='commandText'>Text requested by the neededText parameter.</param>
		/// <seealso class='Exec' />
		public void QueryStatus(string commandName, vsCommandStatusTextWanted	neededText, ref vsCommandStatus status, ref object commandText)
		{
			// Only the commands in sCmds are marked supported and enabled; for any other name
			// status is left as passed in.
			if (neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone || neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedName)
		    {
                for(int i = 0; i < sCmds.Length; i+=5) {
				    if (commandName == appcontext + sCmds[ i ])
				    {
					    status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
					    return;
				    }
			    }
		    }

		    return;
		}

		/// <summary>Implements the Exec method of the IDTCommandTarget interface. This is called when the command is invoked.</summary>
		/// <param term='commandName'>The name of the command to execute.</param>
		/// <param term='executeOption'>Describes how the command should be run.</param>
		/// <param term='varIn'>Parameters passed from the caller to the command handler.</param>
		/// <param term='varOut'>Parameters passed from the command handler to the caller.</param>
		/// <param term='handled'>Informs the caller if the command was handled or not.</param>
		/// <seealso class='Exec' />
		public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
		{
			handled = false;
			if(executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
			{
                // If we're looking at a text document open Code-Navigator with the same location...
				if(commandName == appcontext + appname)
				{
					handled = true;
					return;
				}

                // codenav sends "edit-file" with the file and caret position; the other three send
                // the selected or nearby word.
                if (commandName == appcontext + "codenav")
                    GotoFileInCodenav("edit-file");
                if (commandName == appcontext + "retrieve")
                    GotoFileInCodenav("retrieve");
                if (commandName == appcontext + "powergrep")
                    GotoFileInCodenav("powergrep");
                if (commandName == appcontext + "grep")
                    GotoFileInCodenav("grep");
			}
		}

        // search for beginning of word
        Boolean        isAlphanum(char ch) {
            // Word characters are digits, underscore and any letter from 'A' upward, which
            // includes non-ASCII letters such as 'é'.
            if( (ch >= '0' && ch <= '9') ||
                (ch >= 'A' && (char.IsLetter(ch) || ch == '_')) ) {
                return(true);
            }
            return(false);
        }

        // determine file under cursor
        void           GotoFileInCodenav(string sCmd)
        {
            try {
			    Document		vsDocument = _applicationObject.ActiveDocument;
                // Only text documents are handled; anything else returns without sending.
                if (vsDocument == null || vsDocument.Type != "Text")
                    return;

                TextSelection   vsSelection = (TextSelection)vsDocument.Selection;
                string          fullpath = vsDocument.FullName;
                int             start = vsSelection.CurrentColumn - 1;
                string          szText = "";
                string          szPosition;

                if(sCmd != "edit-file") {
                    // A selection of only whitespace counts as empty and falls back to the word at
                    // the caret.
                    szText = vsSelection.Text.Trim();
                    if(szText.Length == 0) {
                        int             vsCurrLine = vsSelection.CurrentLine;
                        int             vsCurrColumn = vsSelection.CurrentColumn;
                        string          szLine;

                        // The whole line is selected only to read its text; MoveTo below puts the
                        // caret back and drops the selection.
                        vsSelection.SelectLine();
                        szLine = vsSelection.Text;

                        start = 0;
                        int             begin = 0, i = 0, tmp;
                        int             tab = vsDocument.TabSize; //by default the tab size is four; it can be changed through IDE
                        int             pos = 0;

                        // Tracks a display position in which a tab advances pos to the next
                        // multiple of TabSize; start counts the characters passed.
                        while (pos < szLine.Length && pos < vsCurrColumn) {
                            char		    ch = szLine[ pos ];
                            if (ch == '\x0009' ) // tab
                                pos += (tab - pos % tab);
                            else
                                pos++;
                            start++;
                        }
                        // Without tabs, caret column 5 leaves start at 4, the index of the
                        // character at the caret.
                        start--;
                        if (start < 0)
                            start = 0;
                        // If the next character belongs to a word, step past it and walk back to
                        // that word's first character. If the caret sits just after a word, walk
                        // back to its start. Otherwise skip forward to the next word character.
                        if ((start < szLine.Length-2) && isAlphanum(szLine[start+1])) {
                            start = start + 2;
                            while (start > 0 && isAlphanum(szLine[start-1]))
                                start--;
                        }
                        else if (start > 0 && isAlphanum(szLine[start-1])) {
                            while(start > 0 && isAlphanum(szLine[start-1]))
                                start--;
                        }
                        else {
                            while(start < szLine.Length-1 && !isAlphanum(szLine[start]))
                                start++;
                        }
                        //get the entire word
                        begin = start;
                        //we are scaning from 'begin' to i-1 and we want to stop at the space character after the word
                        for(i = begin; i < szLine.Length-1 && isAlphanum(szLine[i+1]); i++);
                        //if our word begins at the end of line (or the line is empty) then take from begin to end
                        if (begin >= szLine.Length-1)
                            i = (szLine.Length-1);
                    
                        // On an empty line begin is 0 and i becomes -1, so nothing is copied and
                        // szText stays empty. Non-word characters inside the range become spaces.
                        szText="";
                        for(tmp = begin; tmp <= i; tmp++) {
                          if (!isAlphanum(szLine[tmp]))
                            szText += ' ';
                          else
                            szText += szLine[tmp];
                        }

                        vsSelection.SelectLine();
                        vsSelection.MoveTo(vsCurrLine, vsCurrColumn, false);
				    }
                }

                // start is zero-based. It is CurrentColumn-1 for edit-file and for a non-empty
                // selection, and otherwise the index of the word found below.
                szPosition = Convert.ToString(vsSelection.CurrentLine) + "." + Convert.ToString(start);
                
                // Send command to CodeNavigator
                string  strCommand;

				if (sCmd == "edit-file") {
			        strCommand = sCmd + " {" + fullpath + "} " + szPosition + "\n";
                }
                else {
			        strCommand = sCmd + " {" + szText + "}\n";
                }
				SendCnCommand(strCommand);
			} catch(Exception e) {
				MessageBox.Show("Error by sending command to Code-Navigator!\n" + e.Message, msApptitle);
			}
        }

        //=========================================================================================
        // SendCnCommand()
		//
        // This subroutine receives the command and sends it on to the server as a string...
        //=========================================================================================
        private void SendCnCommand(string sText)
        {
            string                    sTmp = "";

            // Connects lazily on first send. Each failed port shows its own message and resets
            // m_clientSocket to null. The loop therefore stops at the first of 13680 to 13684 that
            // accepts and leaves that port in mCNPort.
            if (m_clientSocket == null) {
                int     i;
                // Find free socket cncommand.vs opens between 13680 and 13684
                for (i = 0; m_clientSocket == null && i < 5; i++) {
                    mCNPort = 13680 + i;
                    try {
                        UpdateControls(false);
				        m_clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				        //Define the Server address and port
				        System.Net.IPAddress    ipAddress = System.Net.IPAddress.Parse("127.0.0.1");
				        System.Net.IPEndPoint   ipEndPoint = new System.Net.IPEndPoint(ipAddress, mCNPort);
				        //Connect to the server
				        m_clientSocket.Connect(ipEndPoint);

				        if (m_clientSocket.Connected) {
    					    UpdateControls(true);
					        // A receive is kept pending on the client socket so data sent back by
					        // Code-Navigator is drained.
					        WaitForClientData();
                        }
				    } catch(System.Net.Sockets.SocketException se) {
    					MessageBox.Show("Problem connecting Code-Navigator, please try again!\n"+ se.Message, msApptitle);
						CloseClientSocket();
    					UpdateControls(false);
                    }
                }
            }
            if (m_clientSocket != null) {
                try {
        		    Byte[]      byteDataLine = System.Text.Encoding.UTF8.GetBytes(sText);
                    if(m_clientSocket != null)
					    m_clientSocket.Send(byteDataLine);
				} catch(System.Net.Sockets.SocketException se) {
    				MessageBox.Show("Problem connecting Code-Navigator, please try again!\n"+ se.Message, msApptitle);
					// CloseClientSocket nulls the field, so the check below reports the failure
					// and the next send reconnects.
					CloseClientSocket();
                }
            }
            if (m_clientSocket == null) {
                string   smsg = "Unable to find a running Code-Navigator!\nPlease make sure that Code-Navigator is running\nand the Visual Studio Addin Extension is enabled.\nErrors:\n" + sTmp;
		        MessageBox.Show(smsg, msApptitle);
                return;
            }
			return;
        }

		//----------------------------------------------------------------
		//Close the <b>Client</b> socket connection from Addin...
		//----------------------------------------------------------------
		public void CloseClientSocket()
		{
            if(m_clientSocket != null)
			    m_clientSocket.Close();
			m_clientSocket = null;
		}
		
        //=========================================================================================
        // WaitForClientData()
		//
        // Start waiting for data from the client
        //=========================================================================================
        public void WaitForClientData()
        {
		    try
            {
				if (m_pfnClientCallBack == null)
                {
				    //Specify the call back function which is to be invoked when there is any write activity by the connected client
					m_pfnClientCallBack = new System.AsyncCallback(OnClientDataReceived);
				}
                // A fresh packet per receive carries the socket to OnClientDataReceived; the
                // callback delegate is created once and reused.
                ClientSocketPacket		theSocPkt = new ClientSocketPacket();
				theSocPkt.thisSocket = m_clientSocket;
				//Start receiving any data written by the connected client asynchronously
				m_result = m_clientSocket.BeginReceive(theSocPkt.dataBuffer, 0,theSocPkt.dataBuffer.Length,SocketFlags.None,m_pfnClientCallBack,theSocPkt);
		    } catch(System.Net.Sockets.SocketException se) {
                MessageBox.Show("Problem estabilish a connection port to Code-Navigator!\n"+ se.Message, msApptitle);
		    }
        }

        //=========================================================================================
        // OnClientDataReceived()
		//
        // This is the call back function which will be invoked when the socket
        // detects any client writing of data on the stream
        //=========================================================================================
        public class ClientSocketPacket
        {
            public Socket               thisSocket;

            public byte[]               dataBuffer = new byte [1];
        }

        public void OnClientDataReceived(IAsyncResult asyn)
        {
		    try
		    {
                ClientSocketPacket				theSockId = (ClientSocketPacket)asyn.AsyncState;
				int						            iRx = 0;
				//end receive...
				iRx = theSockId.thisSocket.EndReceive(asyn);
				char[]					            chars = new char[iRx +  1];
				System.Text.Decoder		            d = System.Text.Encoding.UTF8.GetDecoder();
				int                                 charLen = d.GetChars(theSockId.dataBuffer, 0, iRx, chars, 0);
                System.String                       szData = new System.String(chars);

				//continue to receive...
				if (iRx > 0)    // 0 bytes: the peer has closed the connection
					WaitForClientData();
		    } catch (ObjectDisposedException ) {
				System.Diagnostics.Debugger.Log(0, "1", "\nOnDataReceived: Socket has been closed\n");
		    } catch (System.Net.Sockets.SocketException se) {
                MessageBox.Show("Error by receiving data from Code-Navigator!\n" + se.Message, msApptitle);
		    }
        }

        public static Bitmap CreateMask(Image sourceImage, Color backgroundColor)
        {
            unsafe
            {
                uint    background = (uint)backgroundColor.ToArgb();
                // The backgroundColor argument is replaced by this fixed value before use; every
                // pixel not equal to it becomes 0.
                background = 0xff007f7f;
                Bitmap      destinationBitmap = new Bitmap(sourceImage);
                Rectangle   imageRectangle;
                imageRectangle = new Rectangle(new Point(0, 0), destinationBitmap.Size);
                System.Drawing.Imaging.BitmapData bitmapData = destinationBitmap.LockBits(imageRectangle, System.Drawing.Imaging.ImageLockMode.ReadWrite, destinationBitmap.PixelFormat);
                // Reads one uint per pixel and walks Width*Height of them contiguously, so the
                // bitmap must use a 32-bit pixel format whose rows carry no padding. LockBits
                // keeps the source's own format.
                uint   *bmpIter = (uint*)bitmapData.Scan0;
                for(int i = 0, imax = destinationBitmap.Width * destinationBitmap.Height; i < imax; i++) {

                    if(background != *bmpIter) {
                        *bmpIter = 0;
                    }
                    bmpIter++; // *4
                }
                destinationBitmap.UnlockBits(bitmapData);
                return destinationBitmap;
            }
        }

        public static Bitmap CreateTrans(Image sourceImage, Color transColor, Color backgroundColor)
        {
            unsafe
            {
                uint    background = (uint)backgroundColor.ToArgb();
                uint    transcolor = (uint)transColor.ToArgb();
                // The transColor argument is replaced by this fixed value before use. Pixels equal
                // to it take the background colour, which OnConnection sets to the menu bar
                // colour.
                transcolor = 0xff007f7f;
                Bitmap      destinationBitmap = new Bitmap(sourceImage);
                Rectangle   imageRectangle;
                imageRectangle = new Rectangle(new Point(0, 0), destinationBitmap.Size);
                System.Drawing.Imaging.BitmapData bitmapData = destinationBitmap.LockBits(imageRectangle, System.Drawing.Imaging.ImageLockMode.ReadWrite, destinationBitmap.PixelFormat);
                uint   *bmpIter = (uint*)bitmapData.Scan0;
                for(int i = 0, imax = destinationBitmap.Width * destinationBitmap.Height; i < imax; i++) {
                    if(transcolor == *bmpIter) {
                        *bmpIter = background;
                    }
                    bmpIter++; // *4
                }
                destinationBitmap.UnlockBits(bitmapData);
                return destinationBitmap;
            }
        }

        // Give Code-Navigator some time to start up...
        private void BeginConnection()
        {
        }
	}

	public partial class Connect
	{
	    [System.Runtime.InteropServices.DllImport("user32")]
	    private static extern int GetForegroundWindow();

	    [System.Runtime.InteropServices.DllImport("user32")]
	    private static extern int AttachThreadInput(int idattach, int idattachto, int fAttach);

	    [System.Runtime.InteropServices.DllImport("user32")]
	    private static extern int GetWindowThreadProcessId(IntPtr hwnd, IntPtr lpdwProcessid);

	    [System.Runtime.InteropServices.DllImport("user32")]
	    private static extern bool IsIconic(IntPtr hwnd);

	    [System.Runtime.InteropServices.DllImport("user32")]
	    private static extern int ShowWindow(IntPtr hwnd, int nCmdShow);

	    [System.Runtime.InteropServices.DllImport("user32")]
	    private static extern int BringWindowToTop(IntPtr hwnd);

	    [System.Runtime.InteropServices.DllImport("user32")]
	    private static extern int SetForegroundWindow(IntPtr hwnd);

	    [System.Runtime.InteropServices.DllImport("user32")]
	    private static extern int SetActiveWindow(IntPtr hwnd);

	    [System.Runtime.InteropServices.DllImport("user32")]
	    private static extern int SetFocus(IntPtr hwnd);

	    [System.Runtime.InteropServices.DllImport("user32")]
	    private static extern int GetTopWindow(IntPtr hwnd);

	    [System.Runtime.InteropServices.DllImport("user32")]
	    private static extern int GetActiveWindow();

        const int                       SW_RESTORE = 9;
		long							mh_Window = 0;

        // Give VS main window the focus...
		private int cn_bringwindowtotop(long hWnd)
		{
			// 0 means no document window, so the window saved in OnConnection is used; if that is
			// 0 too, nothing happens.
			if (hWnd==0)
				hWnd = mh_Window;
            if(hWnd == 0)
                return 0;

			long                            hwcur;
			long                            ret;

			hwcur=0;
			hwcur=GetForegroundWindow();
			hwcur=GetForegroundWindow();
			if(hwcur==hWnd) {
				return 1;
			}

			// Windows limits foreground changes to the thread owning the current foreground
			// window. Attaching the two threads' input lets the calls below take effect, and if
			// attaching fails nothing is changed.
			ret=AttachThreadInput(GetWindowThreadProcessId((IntPtr)hwcur, IntPtr.Zero), GetWindowThreadProcessId((IntPtr)hWnd, IntPtr.Zero), 1);

			if(ret==0) {
				return 0;
			}
			// A minimized window is restored first; bringing it to the top alone would leave it
			// minimized.
			if (IsIconic((IntPtr)hWnd))
				ShowWindow((IntPtr)hWnd, SW_RESTORE);
			BringWindowToTop((IntPtr)hWnd);		//- working

			SetForegroundWindow((IntPtr)hWnd);
			SetActiveWindow((IntPtr)hWnd);
			SetFocus((IntPtr)hWnd);
			SetForegroundWindow((IntPtr)hWnd);

			// A failed detach returns 0 even though the focus calls above already ran.
			ret=AttachThreadInput(GetWindowThreadProcessId((IntPtr)hwcur, IntPtr.Zero), GetWindowThreadProcessId((IntPtr)hWnd, IntPtr.Zero), 0);

			if(ret==0) {
				return 0;
			}

			// If the window still is not in front after detaching, SetForegroundWindow is tried
			// once more.
			if(GetForegroundWindow()!=hWnd) {
				ret=SetForegroundWindow((IntPtr)hWnd);
			}
			return 1;
		}

	}
}
