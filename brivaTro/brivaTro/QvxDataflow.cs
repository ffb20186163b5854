/*
 * Extends the base dataflow with a file-writing operator type and a native setup step. PipeOutput
 * resolves the output file of a named write operator, layering configuration selections, override
 * parameters and operator properties over the operator's stored path, then copies that file in
 * chunks to a caller-supplied stream. LoadOperatorFromFile builds these operators from an XML
 * operator file and decrypts their rule code, and UpdateOperator copies their settings from one
 * operator to another. ExecuteSetup loads a native wrapper library from usrLibPath, checks its
 * license attributes on automated runs, and then calls its setup export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using Renrebex.Deployment;
using System.Xml;
using Renrebex.Studio;
using Renrebex.Studio.Platform;
using Renrebex.Deployment.Components;
using QvQVXConnector;

namespace brivaTro
{
    public partial class QvxDataflow : Renrebex.Deployment.Dataflow
    {
        /// <summary>
        /// Cdecl signature for the native setup export that ExecuteSetup resolves by name and calls
        /// with no arguments.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int doLEFSSP();
        
        /// <summary>
        /// Cdecl signature for the license-attribute export: it fills an out pointer that
        /// ELefWrapperDLL.GetLicenseInfoFromIntPtr converts, and LicenseSupportsAutomation treats a
        /// return of 0 as success.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int getLEFAttributesDelegate( out IntPtr tagAttributesList );

        /// <summary>
        /// Error text used when the attributes load (result 0) but the license lacks automation
        /// support; any other result gets a message that carries the code.
        /// </summary>
        private const string LicenseNotValidForAutomationMsg = "The installed license for QlikView Renrebex does not support deployment.";
        
        /// <summary>
        /// All three constructors pass their arguments unchanged to the base dataflow: a dataflow
        /// path, a project, version and dataflow name, or a parameter map.
        /// </summary>
        public QvxDataflow(string packagePath, string dataflowPath) : base(packagePath, dataflowPath) {}
        public QvxDataflow(string packagePath, string projectName, string projectVersion, string dataflowName) : base(packagePath, projectName, projectVersion, dataflowName) {}
        public QvxDataflow(IDictionary<String, Object> parameters) : base(parameters) { }

        /// <summary>
        /// Resolves the output file of the named write operator and streams it into pipeStream.
        /// Returns false when no write operator matches, when the resolved file does not exist, or
        /// when an IOException stops the copy, and true once the whole file is written. Exceptions
        /// other than IOException propagate to the caller.
        /// </summary>
        public bool PipeOutput(string operatorName, Stream pipeStream)
        {
            // selected dataflow operator
            QvOperator selectedOperator = WriteOperators.FirstOrDefault(o => o.FullName == operatorName) as QvOperator;

            // operatorName is compared against FullName; a match that is not a QvOperator also
            // yields null and ends here.
            if (selectedOperator == null)
            {
                return false;
            }

            // The stored OutputFilePath is the starting path; each later block may replace it, and
            // the last one that applies wins.
            string filePath = selectedOperator.OutputFilePath;
            // A blank or whitespace folder becomes empty, so a later Path.Combine(folderPath,
            // name) yields just the name.
            string folderPath = (!String.IsNullOrWhiteSpace(selectedOperator.FolderPath) ? selectedOperator.FolderPath : String.Empty);

            // Selections must be applied before SelectedValueSetProperties is read below, because
            // both the folder lookup and the file-name lookup depend on them.
            Configurations.SetConfigurationSelections(this.SelectedConfigurationsParameter);

            // A folder parameter selected in the configuration replaces folderPath. The path is
            // rebuilt only when that value is non-empty, but folderPath keeps even an empty value
            // for the file-name step.
            if (!String.IsNullOrEmpty(selectedOperator.FolderPathParameterName) &&
                 Configurations.SelectedValueSetProperties.ContainsKey(selectedOperator.FolderPathParameterName))
            {
                folderPath = Configurations.SelectedValueSetProperties[
                    selectedOperator.FolderPathParameterName].Value;

                if(!String.IsNullOrEmpty(folderPath))
                {
                    filePath = System.IO.Path.Combine(folderPath, selectedOperator.OutputFileName);
                }
            }

            // Looks for a parameterized "fileName" property that belongs to this operator,
            // matching step and operator through their qualified name.
            ParameterizableProperty fileNameParm =
                     ParameterizableProperties.FirstOrDefault(
                              pp => pp.Name == "fileName" &&
                                    Utils.GetQualifiedOperatorName(pp.Step, pp.Operator) == operatorName);

            if (fileNameParm != null && fileNameParm.IsParameterized)
            {
                // Override parameters give the first candidate file name, and a configuration
                // selection for the same parameter replaces it. Example: override "a.dat" with
                // selection "b.dat" gives b.dat.
                string parmValue = ((this.OverrideParameters != null &&
                                     this.OverrideParameters.ContainsKey(fileNameParm.ParameterName))
                                        ? this.OverrideParameters[fileNameParm.ParameterName]
                                        : null);

                if (Configurations.SelectedValueSetProperties.ContainsKey(fileNameParm.ParameterName))
                {
                    parmValue = Configurations.SelectedValueSetProperties[fileNameParm.ParameterName].Value;
                }

                // When neither source supplies a value, the earlier filePath stands; otherwise the
                // name is joined to the current folderPath, which may be empty.
                if (parmValue != null)
                {
                    filePath = System.IO.Path.Combine(folderPath, parmValue);
                }
            }

            // Operator properties are checked last, so their values override every path chosen
            // above.
            if (OperatorProperties != null)
            {
                //
                // When an override parameter is supplied, the Operator Properties will overwrite folderPath and fileName.  
                // When this occurs folderPath should be disregarded.  In this case we will need to use Path.Combine() 
                // if the folderPath and fileName are broken up.
                //
                String folderPath_IPM = folderPath;
                String fileName_IPM = selectedOperator.OutputFileName;
                // Keys follow "[Operator]<step>@<name>@..."; for step S1 and operator Out the
                // file-name key is "[Operator]S1@Out@fileName".
                String stepOperatorConnFolderPath = "[Operator]" + selectedOperator.Step + "@" + selectedOperator.Name + "@connection.FileConnection.Path";
                String stepOperatorConnFileName = "[Operator]" + selectedOperator.Step + "@" + selectedOperator.Name + "@fileName";
                // Either key alone triggers a rebuild; the missing half falls back to the folder
                // resolved above or to the operator's OutputFileName.
                bool overrideValueExists = false;
                String valueFromIPM;

                if(OperatorProperties.TryGetValue(stepOperatorConnFolderPath, out valueFromIPM)){
                    folderPath_IPM = valueFromIPM;
                    overrideValueExists = true;
                }
                if (OperatorProperties.TryGetValue(stepOperatorConnFileName, out valueFromIPM))
                {
                    fileName_IPM = valueFromIPM;
                    overrideValueExists = true;
                }
                if (overrideValueExists)
                    filePath = System.IO.Path.Combine(folderPath_IPM, fileName_IPM);
            }

            //The map might contain a relative path, if so we must resolve the absolute path before attempting to read it.
            if (!Path.IsPathRooted(filePath))
                filePath = Path.Combine(PackagePath + "\\external", filePath);

            // Relative paths have just been placed under the package's external folder, so this
            // check sees the final path; a missing file is logged and reported as false.
            if (!File.Exists(filePath))
            {
                Logger.Error(String.Format("The following path could not be resolved for '{0}': {1}", operatorName, filePath));
                return false;
            }

            // Records whether the destination stream failed during the copy, and the return value
            // depends on it.
            bool hadException = false;
            // Chunk size for each read and each write: 32768 bytes.
            int BUFFER_SIZE = 32768;
            Logger.DebugFormat("Buffer Size (pageSize)={0}", BUFFER_SIZE);
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                BinaryReader file = new BinaryReader(fileStream);
                byte[] buffer;

                // The loop stops after the first short read. Example: a 70000-byte file goes out
                // as 32768, 32768 and 4464 bytes, while a file of exactly 65536 bytes needs a
                // third read that returns 0 bytes and writes nothing.
                do
                {
                    try
                    {
                        // ReadBytes returns fewer bytes than requested only at end of file, and
                        // that short read is what ends the loop.
                        buffer = file.ReadBytes(BUFFER_SIZE);
                        Logger.DebugFormat("Writing {0} bytes, Position={1}", buffer.Length, file.BaseStream.Position);
                        pipeStream.Write(buffer, 0, buffer.Length); //This program might fail on the write, cutting our losses and breaking out to let the error path handle it.
                    }
                    catch (IOException)
                    {
                        //It's possible the client process terminates early if data is filtered out.
                        hadException = true;
                        // Breaking out leaves the using block, which closes the file, and
                        // PipeOutput then returns false; the "sent" debug line below is still
                        // logged.
                        break;
                    }

                } while (buffer.Length == BUFFER_SIZE);

                Logger.DebugFormat("File \"{0}\" has been sent", filePath);
            }

            return hadException == false; //It's false if we have a problem, doing a NOT.
        }


        /// <summary>
        /// When the source is a QvOperator, copies seven of its settings onto the target and raises
        /// the change event for the target; a source of any other type leaves the target untouched
        /// and raises nothing. The target is used without a null check, so it must be a QvOperator
        /// as well.
        /// </summary>
        protected override void UpdateOperator(OperatorBase sourceOperator, OperatorBase targetOperator)
        {
            QvOperator sourceOp = sourceOperator as QvOperator;
            QvOperator targetOp = targetOperator as QvOperator;

            if (sourceOp != null)
            {
                targetOp.FolderPath = sourceOp.FolderPath;
                targetOp.FolderPathParameterName = sourceOp.FolderPathParameterName;
                targetOp.Name = sourceOp.Name;
                targetOp.OutputFilePath = sourceOp.OutputFilePath;
                targetOp.OutputFileName = sourceOp.OutputFileName;
                targetOp.RuleCode = sourceOp.RuleCode;
                targetOp.Step = sourceOp.Step;

                // Raise event
                RaiseOnOperatorChanged(targetOp);
            }
        }

        /// <summary>
        /// Builds a QvOperator from an XML operator file, or returns null when the file has no
        /// matching operator, rule instance, rule or code node. A missing attribute surfaces as a
        /// NullReferenceException, which is logged as a warning alongside XML and IO failures, and
        /// those cases also return null.
        /// </summary>
        protected override OperatorBase LoadOperatorFromFile(string fileName)
        {
            XmlDocument doc = new XmlDocument();
            // A null XmlResolver stops the document from fetching external DTDs or entities while
            // it loads.
            doc.XmlResolver = null;
            
            try
            {
                // FileShare.Read lets other readers keep the file open while it is being loaded.
                using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    doc.Load(stream);
                }

                // Search for the QV operator
                XmlNodeList nodeList = doc.SelectNodes("//operator[starts-with(@resolverKey, \"extension:WriteCustom:Renrebex.Domain.Artifact.Custom.CustomOperatorDescriptor:renrebex_QlikViewLibrary:\") and contains(@resolverKey, \":WriteQlikView\")]");

                // Only the first matching operator node is used; any further matches are ignored.
                if (nodeList != null && nodeList.Count != 0)
                {
                    String parameterName;

                    // GetConnectionFolderPath supplies the folder, and through its out argument
                    // the parameter name that is later stored as FolderPathParameterName.
                    string absPath = GetConnectionFolderPath(doc, out parameterName);

                    // The fileName attribute is read without a null check, so a missing attribute
                    // throws into the NullReferenceException handler. When absPath is null, the
                    // bare file name becomes OutputFilePath.
                    string outputQvFileName = nodeList[0].Attributes["fileName"].Value;

                    // we will calculate the absoulte path of the QVW file
                    string outputQvFile = (absPath != null && outputQvFileName != null)
                                              ? Path.Combine(absPath, outputQvFileName)
                                              : outputQvFileName;

                    // Step comes from the first page element anywhere in the document, not from
                    // the operator's own ancestors.
                    XmlNodeList streams = doc.SelectNodes("//page");
                    XmlNodeList ruleInstances = nodeList[0].SelectNodes("descendant::ruleinstances/ruleinstance");

                    if (ruleInstances.Count > 0)
                    {
                        // Only the first rule instance is followed; its ruleref names the rule
                        // element whose code node holds the encrypted rule code.
                        string refer = ruleInstances[0].Attributes["ruleref"].Value;

                        // Search for the rule code
                        XmlNodeList ruleCode = doc.SelectNodes("//rules/rule[@name=\"" + refer + "\"]");

                        if(ruleCode.Count > 0)
                        {
                            XmlNodeList codeNodes = ruleCode[0].SelectNodes("code");
                        
                            if (codeNodes.Count > 0)
                            {
                                // The code node's technique attribute chooses the decryption
                                // method passed to DecryptData.
                                EncryptionUtil.CryptTechnique ct = GetTechnique(codeNodes[0].Attributes["technique"]);

                                return new QvOperator()
                                {
                                    FileName = fileName,
                                    Step = streams[0].Attributes["name"].Value, 
                                    Name = nodeList[0].Attributes["userlabel"].Value, 
                                    OutputFilePath = outputQvFile, 
                                    OutputFileName = nodeList[0].Attributes["fileName"].Value,
                                    FolderPath = absPath,
                                    FolderPathParameterName = parameterName,
                                    RuleCode = EncryptionUtil.DecryptData(codeNodes[0].InnerText,
                                                                          new EncryptionUtil.CryptOptions()
                                                                              {
                                                                                  technique = ct
                                                                              })
                                };
                            }
                        }
                    }
                }
            }
            catch (NullReferenceException ex)
            {
                Logger.Warn(String.Format("Exception occured while loading operator from an OPX file: \"{0}\"", fileName), ex);
            }
            catch (XmlException ex)
            {
                Logger.Warn(String.Format("Failed to load operator from OPX file: \"{0}\"",fileName), ex);
            }
            catch (IOException ex)
            {
                Logger.Warn(String.Format("Exception occured while loading operator from an OPX file: \"{0}\"", fileName), ex);
            }

            return null;
        }

        /// <summary>
        /// Maps the technique attribute without regard to case: "t2" or "T2" gives T2 and "T1"
        /// gives T1, while a missing attribute or any other text falls back to the legacy
        /// technique.
        /// </summary>
        private EncryptionUtil.CryptTechnique GetTechnique(XmlAttribute xmlAttribute)
        {
            String technique = (xmlAttribute == null) ? null : xmlAttribute.Value.ToUpper();

            switch (technique)
            {
                case "T1":
                    return EncryptionUtil.CryptTechnique.eCryptTech_T1;
                case "T2":
                    return EncryptionUtil.CryptTechnique.eCryptTech_T2;
                default:
                    return EncryptionUtil.CryptTechnique.eCryptTech_Legacy;
            }
        }

        /// <summary>
        /// Runs base setup, then loads the native wrapper from usrLibPath and calls its setup
        /// export, with a license check first on automated runs. A missing DLL, a failed load or a
        /// missing export is only logged. A failed license check throws
        /// PleaseSendQvxReplyException, the only exception allowed out of the try block.
        /// </summary>
        protected override void ExecuteSetup()
        {
            base.ExecuteSetup();

            try
            {
                string dllPath = Path.Combine(usrLibPath, "eLEFWrapper.dll");

                if (!File.Exists(dllPath))
                {
                    Logger.Error(string.Format("The dll '{0}' cannot be found.", dllPath));
                }
                else
                {
                    //QlikView sets the environment variable PATH 
                    // to something other than the actual PATH value.  
                    // Preserve the result of the GetDllDirectory() so it can be reset 
                    // before returning from this execution thread.

                    const int t_NewPathValueSize = 1024;
                    // Saves the current DLL directory into a 1024-character buffer so it can be
                    // restored after the native calls.
                    var t_OriginalValue = new StringBuilder(t_NewPathValueSize); 
                    NativeMethods.GetDllDirectory(t_NewPathValueSize, t_OriginalValue);

                    // Pointing the DLL search directory at usrLibPath lets the wrapper's own
                    // dependencies resolve from that folder during LoadLibrary.
                    NativeMethods.SetDllDirectory(usrLibPath);

                    IntPtr doLef = NativeMethods.LoadLibrary(dllPath);
                    
                    if (doLef == IntPtr.Zero)
                    {
                        // GetLastError is read straight after the failed load, so the logged code
                        // belongs to LoadLibrary.
                        uint errorCode = NativeMethods.GetLastError();
                        Logger.Error(string.Format("The dll '{0}' could not be loaded. Error Code = {1}", dllPath, errorCode));
                    }
                    else
                    {
                        // The license check runs only on automated runs, and it runs before the
                        // setup export, so an unlicensed automated run never reaches doLEFSSP.
                        if (IsAutomated)
                        {
                            string errorMessage;
                            if (!LicenseSupportsAutomation(doLef, out errorMessage))
                            {
                                throw new PleaseSendQvxReplyException(QvxResult.QVX_CONNECT_ERROR, errorMessage);
                            }
                        }

                        IntPtr func = NativeMethods.GetProcAddress(doLef, "doLEFSSP");
                        if (func == IntPtr.Zero)
                        {
                            Logger.Error(string.Format("The function named '{0}' could not be found.", "doLEFSSP"));
                        }
                        else
                        {
                            //Make and execute the delegate:
                            doLEFSSP doLEFS = (doLEFSSP)Marshal.GetDelegateForFunctionPointer(func, typeof(doLEFSSP)); //required cast off an IntPtr for a C# delegate (function pointer)
                            doLEFS(); //This call will block the UI until complete
                        }

                        // Once the export returns, the library is freed and the saved directory
                        // restored; an empty saved value is passed as null, which restores the
                        // default search order.
                        NativeMethods.FreeLibrary(doLef);

                        //Reset the dll path
                        NativeMethods.SetDllDirectory(t_OriginalValue.Length > 0 ? t_OriginalValue.ToString() : null);
                    }
                }
            }
            catch (PleaseSendQvxReplyException)
            {
                // Rethrown before the general handler below can swallow it, so the reply it
                // carries reaches the caller.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and setup returns normally.
                Logger.Error("Unknown error", ex);
            }
        }

        /// <summary>
        /// Returns true when the license attributes report automation support, or when all the
        /// governance full-scan conditions hold. On false, errorMessage names the cause: result 0
        /// means the attributes loaded without support, and any other result is written into the
        /// message. If the getLEFAttributes export is missing, false comes back with errorMessage
        /// still empty.
        /// </summary>
        private bool LicenseSupportsAutomation(IntPtr eLEFWrapperDllPtr, out string errorMessage)
        {
            bool licenseSupportsAutomation = false;
            errorMessage = String.Empty;

            //When the governance full scan is run through QlikViewGovernanceConnector.exe, 
            // we need to skip the license check.
            if (skipLicenseCheckForGovernance &&
                ProjectName == "GovServerLib" &&
                DataflowName == "FullScan" &&
                new FileInfo(Assembly.GetEntryAssembly().Location).Name == "QlikViewGovernanceConnector.exe")
            {
                // Reached only when all four conditions hold: the skip flag is set, the project is
                // GovServerLib, the dataflow is FullScan, and the entry executable has the
                // expected file name.
                return true;
            }

            IntPtr getLefAttributes = NativeMethods.GetProcAddress(eLEFWrapperDllPtr, "getLEFAttributes");

            //Validate the function exists
            if (getLefAttributes == IntPtr.Zero)
            {
                Logger.Error(String.Format("The function named '{0}' could not be found.", "getLEFAttributes"));
                return licenseSupportsAutomation;
            }

            //Make and execute the delegate:
            getLEFAttributesDelegate getLEFAttribs = (getLEFAttributesDelegate)
                                        Marshal.GetDelegateForFunctionPointer(getLefAttributes,
                                            typeof(getLEFAttributesDelegate)); //required cast off an IntPtr for a C# delegate (function pointer)
            IntPtr lefAttributesPtr;
            // A nonzero result skips the license parse and leaves licenseSupportsAutomation false.
            int result = getLEFAttribs(out lefAttributesPtr); //This call will block the UI until complete

            //Determine whether the install QV license supports automation
            if (result == 0)
            {
                // A null info object is treated the same as a license without automation support.
                LefLicenseInfo licInfo = ELefWrapperDLL.GetLicenseInfoFromIntPtr(lefAttributesPtr);

                if (licInfo != null && licInfo.SupportsAutomation)
                {
                    licenseSupportsAutomation = true;
                }    
            }

            if (!licenseSupportsAutomation)
            {
                EventLogUtils.CreateErrorEventInstance();

                //Identify the problem.
                if (result == 0)
                {
                    errorMessage = LicenseNotValidForAutomationMsg;
                }
                else
                {
                    // {0} appears twice, which puts a blank line before the code. Example: result
                    // 7 gives the load-failure sentence, an empty line, then "result = 7".
                    errorMessage = 
                        String.Format("The QlikView Renrebex license failed to load.{0}{0}result = {1}",
                            Environment.NewLine, result);
                }

            }

            return licenseSupportsAutomation;
        }
    }
}
