namespace CardReaderLib.ReaderExceptions {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
    internal class ErrorCodes {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        
        internal ErrorCodes() {
        }
        
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("CardReaderLib.ReaderExceptions.ErrorCodes", typeof(ErrorCodes).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
   
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string sw6000 {
            get {
                return ResourceManager.GetString("sw6000", resourceCulture);
            }
        }
        

        internal static string sw6101 {
            get {
                return ResourceManager.GetString("sw6101", resourceCulture);
            }
        }

        internal static string sw61XX {
            get {
                return ResourceManager.GetString("sw61XX", resourceCulture);
            }
        }

        internal static string sw62 {
            get {
                return ResourceManager.GetString("sw62", resourceCulture);
            }
        }

        internal static string sw6200 {
            get {
                return ResourceManager.GetString("sw6200", resourceCulture);
            }
        }

        internal static string sw6201 {
            get {
                return ResourceManager.GetString("sw6201", resourceCulture);
            }
        }

        internal static string sw6281 {
            get {
                return ResourceManager.GetString("sw6281", resourceCulture);
            }
        }

        internal static string sw6282 {
            get {
                return ResourceManager.GetString("sw6282", resourceCulture);
            }
        }

        internal static string sw6283 {
            get {
                return ResourceManager.GetString("sw6283", resourceCulture);
            }
        }

        internal static string sw6284 {
            get {
                return ResourceManager.GetString("sw6284", resourceCulture);
            }
        }

        internal static string sw6285 {
            get {
                return ResourceManager.GetString("sw6285", resourceCulture);
            }
        }

        internal static string sw62A2 {
            get {
                return ResourceManager.GetString("sw62A2", resourceCulture);
            }
        }

        internal static string sw62A4 {
            get {
                return ResourceManager.GetString("sw62A4", resourceCulture);
            }
        }

        internal static string sw62CX {
            get {
                return ResourceManager.GetString("sw62CX", resourceCulture);
            }
        }

        internal static string sw62F1 {
            get {
                return ResourceManager.GetString("sw62F1", resourceCulture);
            }
        }

        internal static string sw62F3 {
            get {
                return ResourceManager.GetString("sw62F3", resourceCulture);
            }
        }

        internal static string sw62F5 {
            get {
                return ResourceManager.GetString("sw62F5", resourceCulture);
            }
        }

        internal static string sw62F7 {
            get {
                return ResourceManager.GetString("sw62F7", resourceCulture);
            }
        }

        internal static string sw62F8 {
            get {
                return ResourceManager.GetString("sw62F8", resourceCulture);
            }
        }

        internal static string sw62F9 {
            get {
                return ResourceManager.GetString("sw62F9", resourceCulture);
            }
        }

        internal static string sw62FX {
            get {
                return ResourceManager.GetString("sw62FX", resourceCulture);
            }
        }

        internal static string sw62XX {
            get {
                return ResourceManager.GetString("sw62XX", resourceCulture);
            }
        }

        internal static string sw63 {
            get {
                return ResourceManager.GetString("sw63", resourceCulture);
            }
        }

        internal static string sw6300 {
            get {
                return ResourceManager.GetString("sw6300", resourceCulture);
            }
        }

        internal static string sw6381 {
            get {
                return ResourceManager.GetString("sw6381", resourceCulture);
            }
        }

        internal static string sw6382 {
            get {
                return ResourceManager.GetString("sw6382", resourceCulture);
            }
        }

        internal static string sw6383 {
            get {
                return ResourceManager.GetString("sw6383", resourceCulture);
            }
        }

        internal static string sw6384 {
            get {
                return ResourceManager.GetString("sw6384", resourceCulture);
            }
        }

        internal static string sw6385 {
            get {
                return ResourceManager.GetString("sw6385", resourceCulture);
            }
        }

        internal static string sw6386 {
            get {
                return ResourceManager.GetString("sw6386", resourceCulture);
            }
        }

        internal static string sw6387 {
            get {
                return ResourceManager.GetString("sw6387", resourceCulture);
            }
        }

        internal static string sw6388 {
            get {
                return ResourceManager.GetString("sw6388", resourceCulture);
            }
        }

        internal static string sw6389 {
            get {
                return ResourceManager.GetString("sw6389", resourceCulture);
            }
        }

        internal static string sw63C0 {
            get {
                return ResourceManager.GetString("sw63C0", resourceCulture);
            }
        }

        internal static string sw63C1 {
            get {
                return ResourceManager.GetString("sw63C1", resourceCulture);
            }
        }

        internal static string sw63C2 {
            get {
                return ResourceManager.GetString("sw63C2", resourceCulture);
            }
        }

        internal static string sw63C3 {
            get {
                return ResourceManager.GetString("sw63C3", resourceCulture);
            }
        }

        internal static string sw63CX {
            get {
                return ResourceManager.GetString("sw63CX", resourceCulture);
            }
        }

        internal static string sw63F1 {
            get {
                return ResourceManager.GetString("sw63F1", resourceCulture);
            }
        }

        internal static string sw63FX {
            get {
                return ResourceManager.GetString("sw63FX", resourceCulture);
            }
        }

        internal static string sw63XX {
            get {
                return ResourceManager.GetString("sw63XX", resourceCulture);
            }
        }

        internal static string sw64 {
            get {
                return ResourceManager.GetString("sw64", resourceCulture);
            }
        }

        internal static string sw6400 {
            get {
                return ResourceManager.GetString("sw6400", resourceCulture);
            }
        }

        internal static string sw6401 {
            get {
                return ResourceManager.GetString("sw6401", resourceCulture);
            }
        }

        internal static string sw64XX {
            get {
                return ResourceManager.GetString("sw64XX", resourceCulture);
            }
        }

        internal static string sw65 {
            get {
                return ResourceManager.GetString("sw65", resourceCulture);
            }
        }

        internal static string sw6500 {
            get {
                return ResourceManager.GetString("sw6500", resourceCulture);
            }
        }

        internal static string sw6501 {
            get {
                return ResourceManager.GetString("sw6501", resourceCulture);
            }
        }

        internal static string sw6581 {
            get {
                return ResourceManager.GetString("sw6581", resourceCulture);
            }
        }

        internal static string sw65FX {
            get {
                return ResourceManager.GetString("sw65FX", resourceCulture);
            }
        }

        internal static string sw65XX {
            get {
                return ResourceManager.GetString("sw65XX", resourceCulture);
            }
        }

        internal static string sw66 {
            get {
                return ResourceManager.GetString("sw66", resourceCulture);
            }
        }

        internal static string sw6600 {
            get {
                return ResourceManager.GetString("sw6600", resourceCulture);
            }
        }

        internal static string sw6601 {
            get {
                return ResourceManager.GetString("sw6601", resourceCulture);
            }
        }

        internal static string sw6602 {
            get {
                return ResourceManager.GetString("sw6602", resourceCulture);
            }
        }

        internal static string sw6603 {
            get {
                return ResourceManager.GetString("sw6603", resourceCulture);
            }
        }

        internal static string sw6604 {
            get {
                return ResourceManager.GetString("sw6604", resourceCulture);
            }
        }

        internal static string sw6669 {
            get {
                return ResourceManager.GetString("sw6669", resourceCulture);
            }
        }

        internal static string sw66XX {
            get {
                return ResourceManager.GetString("sw66XX", resourceCulture);
            }
        }

        internal static string sw67 {
            get {
                return ResourceManager.GetString("sw67", resourceCulture);
            }
        }

        internal static string sw6700 {
            get {
                return ResourceManager.GetString("sw6700", resourceCulture);
            }
        }

        internal static string sw67XX {
            get {
                return ResourceManager.GetString("sw67XX", resourceCulture);
            }
        }

        internal static string sw68 {
            get {
                return ResourceManager.GetString("sw68", resourceCulture);
            }
        }

        internal static string sw6800 {
            get {
                return ResourceManager.GetString("sw6800", resourceCulture);
            }
        }

        internal static string sw6881 {
            get {
                return ResourceManager.GetString("sw6881", resourceCulture);
            }
        }

        internal static string sw6882 {
            get {
                return ResourceManager.GetString("sw6882", resourceCulture);
            }
        }

        internal static string sw6883 {
            get {
                return ResourceManager.GetString("sw6883", resourceCulture);
            }
        }

        internal static string sw6884 {
            get {
                return ResourceManager.GetString("sw6884", resourceCulture);
            }
        }

        internal static string sw68FX {
            get {
                return ResourceManager.GetString("sw68FX", resourceCulture);
            }
        }

        internal static string sw68XX {
            get {
                return ResourceManager.GetString("sw68XX", resourceCulture);
            }
        }

        internal static string sw69 {
            get {
                return ResourceManager.GetString("sw69", resourceCulture);
            }
        }

        internal static string sw6900 {
            get {
                return ResourceManager.GetString("sw6900", resourceCulture);
            }
        }

        internal static string sw6901 {
            get {
                return ResourceManager.GetString("sw6901", resourceCulture);
            }
        }

        internal static string sw6981 {
            get {
                return ResourceManager.GetString("sw6981", resourceCulture);
            }
        }

        internal static string sw6982 {
            get {
                return ResourceManager.GetString("sw6982", resourceCulture);
            }
        }

        internal static string sw6983 {
            get {
                return ResourceManager.GetString("sw6983", resourceCulture);
            }
        }

        internal static string sw6984 {
            get {
                return ResourceManager.GetString("sw6984", resourceCulture);
            }
        }

        internal static string sw6985 {
            get {
                return ResourceManager.GetString("sw6985", resourceCulture);
            }
        }

        internal static string sw6986 {
            get {
                return ResourceManager.GetString("sw6986", resourceCulture);
            }
        }

        internal static string sw6987 {
            get {
                return ResourceManager.GetString("sw6987", resourceCulture);
            }
        }

        internal static string sw6988 {
            get {
                return ResourceManager.GetString("sw6988", resourceCulture);
            }
        }

        internal static string sw698D {
            get {
                return ResourceManager.GetString("sw698D", resourceCulture);
            }
        }

        internal static string sw6996 {
            get {
                return ResourceManager.GetString("sw6996", resourceCulture);
            }
        }

        internal static string sw69E1 {
            get {
                return ResourceManager.GetString("sw69E1", resourceCulture);
            }
        }

        internal static string sw69F0 {
            get {
                return ResourceManager.GetString("sw69F0", resourceCulture);
            }
        }

        internal static string sw69F1 {
            get {
                return ResourceManager.GetString("sw69F1", resourceCulture);
            }
        }

        internal static string sw69FX {
            get {
                return ResourceManager.GetString("sw69FX", resourceCulture);
            }
        }

        internal static string sw69XX {
            get {
                return ResourceManager.GetString("sw69XX", resourceCulture);
            }
        }

        internal static string sw6A {
            get {
                return ResourceManager.GetString("sw6A", resourceCulture);
            }
        }

        internal static string sw6A00 {
            get {
                return ResourceManager.GetString("sw6A00", resourceCulture);
            }
        }

        internal static string sw6A80 {
            get {
                return ResourceManager.GetString("sw6A80", resourceCulture);
            }
        }

        internal static string sw6A81 {
            get {
                return ResourceManager.GetString("sw6A81", resourceCulture);
            }
        }

        internal static string sw6A82 {
            get {
                return ResourceManager.GetString("sw6A82", resourceCulture);
            }
        }

        internal static string sw6A83 {
            get {
                return ResourceManager.GetString("sw6A83", resourceCulture);
            }
        }

        internal static string sw6A84 {
            get {
                return ResourceManager.GetString("sw6A84", resourceCulture);
            }
        }

        internal static string sw6A85 {
            get {
                return ResourceManager.GetString("sw6A85", resourceCulture);
            }
        }

        internal static string sw6A86 {
            get {
                return ResourceManager.GetString("sw6A86", resourceCulture);
            }
        }

        internal static string sw6A87 {
            get {
                return ResourceManager.GetString("sw6A87", resourceCulture);
            }
        }

        internal static string sw6A88 {
            get {
                return ResourceManager.GetString("sw6A88", resourceCulture);
            }
        }

        internal static string sw6A89 {
            get {
                return ResourceManager.GetString("sw6A89", resourceCulture);
            }
        }

        internal static string sw6A8A {
            get {
                return ResourceManager.GetString("sw6A8A", resourceCulture);
            }
        }

        internal static string sw6AF0 {
            get {
                return ResourceManager.GetString("sw6AF0", resourceCulture);
            }
        }

        internal static string sw6AFX {
            get {
                return ResourceManager.GetString("sw6AFX", resourceCulture);
            }
        }

        internal static string sw6AXX {
            get {
                return ResourceManager.GetString("sw6AXX", resourceCulture);
            }
        }

        internal static string sw6B {
            get {
                return ResourceManager.GetString("sw6B", resourceCulture);
            }
        }

        internal static string sw6B00 {
            get {
                return ResourceManager.GetString("sw6B00", resourceCulture);
            }
        }

        internal static string sw6BXX {
            get {
                return ResourceManager.GetString("sw6BXX", resourceCulture);
            }
        }

        internal static string sw6C {
            get {
                return ResourceManager.GetString("sw6C", resourceCulture);
            }
        }

        internal static string sw6C00 {
            get {
                return ResourceManager.GetString("sw6C00", resourceCulture);
            }
        }

        internal static string sw6CXX {
            get {
                return ResourceManager.GetString("sw6CXX", resourceCulture);
            }
        }

        internal static string sw6D {
            get {
                return ResourceManager.GetString("sw6D", resourceCulture);
            }
        }

        internal static string sw6D00 {
            get {
                return ResourceManager.GetString("sw6D00", resourceCulture);
            }
        }

        internal static string sw6DXX {
            get {
                return ResourceManager.GetString("sw6DXX", resourceCulture);
            }
        }

        internal static string sw6E {
            get {
                return ResourceManager.GetString("sw6E", resourceCulture);
            }
        }

        internal static string sw6E00 {
            get {
                return ResourceManager.GetString("sw6E00", resourceCulture);
            }
        }

        internal static string sw6EXX {
            get {
                return ResourceManager.GetString("sw6EXX", resourceCulture);
            }
        }

        internal static string sw6F {
            get {
                return ResourceManager.GetString("sw6F", resourceCulture);
            }
        }

        internal static string sw6F00 {
            get {
                return ResourceManager.GetString("sw6F00", resourceCulture);
            }
        }

        internal static string sw6FXX {
            get {
                return ResourceManager.GetString("sw6FXX", resourceCulture);
            }
        }

        internal static string sw9000 {
            get {
                return ResourceManager.GetString("sw9000", resourceCulture);
            }
        }

        internal static string sw9004 {
            get {
                return ResourceManager.GetString("sw9004", resourceCulture);
            }
        }

        internal static string sw9008 {
            get {
                return ResourceManager.GetString("sw9008", resourceCulture);
            }
        }

        internal static string sw9080 {
            get {
                return ResourceManager.GetString("sw9080", resourceCulture);
            }
        }

        internal static string sw9100 {
            get {
                return ResourceManager.GetString("sw9100", resourceCulture);
            }
        }

        internal static string sw9101 {
            get {
                return ResourceManager.GetString("sw9101", resourceCulture);
            }
        }

        internal static string sw9102 {
            get {
                return ResourceManager.GetString("sw9102", resourceCulture);
            }
        }

        internal static string sw910C {
            get {
                return ResourceManager.GetString("sw910C", resourceCulture);
            }
        }

        internal static string sw910E {
            get {
                return ResourceManager.GetString("sw910E", resourceCulture);
            }
        }

        internal static string sw911C {
            get {
                return ResourceManager.GetString("sw911C", resourceCulture);
            }
        }

        internal static string sw911E {
            get {
                return ResourceManager.GetString("sw911E", resourceCulture);
            }
        }

        internal static string sw9140 {
            get {
                return ResourceManager.GetString("sw9140", resourceCulture);
            }
        }

        internal static string sw917E {
            get {
                return ResourceManager.GetString("sw917E", resourceCulture);
            }
        }

        internal static string sw919D {
            get {
                return ResourceManager.GetString("sw919D", resourceCulture);
            }
        }

        internal static string sw919E {
            get {
                return ResourceManager.GetString("sw919E", resourceCulture);
            }
        }

        internal static string sw91A0 {
            get {
                return ResourceManager.GetString("sw91A0", resourceCulture);
            }
        }

        internal static string sw91A1 {
            get {
                return ResourceManager.GetString("sw91A1", resourceCulture);
            }
        }

        internal static string sw91AE {
            get {
                return ResourceManager.GetString("sw91AE", resourceCulture);
            }
        }

        internal static string sw91AF {
            get {
                return ResourceManager.GetString("sw91AF", resourceCulture);
            }
        }

        internal static string sw91BE {
            get {
                return ResourceManager.GetString("sw91BE", resourceCulture);
            }
        }

        internal static string sw91C1 {
            get {
                return ResourceManager.GetString("sw91C1", resourceCulture);
            }
        }

        internal static string sw91CA {
            get {
                return ResourceManager.GetString("sw91CA", resourceCulture);
            }
        }

        internal static string sw91CD {
            get {
                return ResourceManager.GetString("sw91CD", resourceCulture);
            }
        }

        internal static string sw91CE {
            get {
                return ResourceManager.GetString("sw91CE", resourceCulture);
            }
        }

        internal static string sw91DE {
            get {
                return ResourceManager.GetString("sw91DE", resourceCulture);
            }
        }

        internal static string sw91EE {
            get {
                return ResourceManager.GetString("sw91EE", resourceCulture);
            }
        }

        internal static string sw91F0 {
            get {
                return ResourceManager.GetString("sw91F0", resourceCulture);
            }
        }

        internal static string sw91F1 {
            get {
                return ResourceManager.GetString("sw91F1", resourceCulture);
            }
        }

        internal static string sw920x {
            get {
                return ResourceManager.GetString("sw920x", resourceCulture);
            }
        }

        internal static string sw9210 {
            get {
                return ResourceManager.GetString("sw9210", resourceCulture);
            }
        }

        internal static string sw9240 {
            get {
                return ResourceManager.GetString("sw9240", resourceCulture);
            }
        }

        internal static string sw9301 {
            get {
                return ResourceManager.GetString("sw9301", resourceCulture);
            }
        }

        internal static string sw9302 {
            get {
                return ResourceManager.GetString("sw9302", resourceCulture);
            }
        }

        internal static string sw9303 {
            get {
                return ResourceManager.GetString("sw9303", resourceCulture);
            }
        }

        internal static string sw9400 {
            get {
                return ResourceManager.GetString("sw9400", resourceCulture);
            }
        }

        internal static string sw9401 {
            get {
                return ResourceManager.GetString("sw9401", resourceCulture);
            }
        }

        internal static string sw9402 {
            get {
                return ResourceManager.GetString("sw9402", resourceCulture);
            }
        }

        internal static string sw9403 {
            get {
                return ResourceManager.GetString("sw9403", resourceCulture);
            }
        }

        internal static string sw9404 {
            get {
                return ResourceManager.GetString("sw9404", resourceCulture);
            }
        }

        internal static string sw9405 {
            get {
                return ResourceManager.GetString("sw9405", resourceCulture);
            }
        }

        internal static string sw9406 {
            get {
                return ResourceManager.GetString("sw9406", resourceCulture);
            }
        }

        internal static string sw9407 {
            get {
                return ResourceManager.GetString("sw9407", resourceCulture);
            }
        }

        internal static string sw9408 {
            get {
                return ResourceManager.GetString("sw9408", resourceCulture);
            }
        }

        internal static string sw9580 {
            get {
                return ResourceManager.GetString("sw9580", resourceCulture);
            }
        }

        internal static string sw9681 {
            get {
                return ResourceManager.GetString("sw9681", resourceCulture);
            }
        }

        internal static string sw9700 {
            get {
                return ResourceManager.GetString("sw9700", resourceCulture);
            }
        }

        internal static string sw9702 {
            get {
                return ResourceManager.GetString("sw9702", resourceCulture);
            }
        }

        internal static string sw9704 {
            get {
                return ResourceManager.GetString("sw9704", resourceCulture);
            }
        }

        internal static string sw9784 {
            get {
                return ResourceManager.GetString("sw9784", resourceCulture);
            }
        }

        internal static string sw9785 {
            get {
                return ResourceManager.GetString("sw9785", resourceCulture);
            }
        }

        internal static string sw9786 {
            get {
                return ResourceManager.GetString("sw9786", resourceCulture);
            }
        }

        internal static string sw9787 {
            get {
                return ResourceManager.GetString("sw9787", resourceCulture);
            }
        }

        internal static string sw9788 {
            get {
                return ResourceManager.GetString("sw9788", resourceCulture);
            }
        }

        internal static string sw9789 {
            get {
                return ResourceManager.GetString("sw9789", resourceCulture);
            }
        }

        internal static string sw9802 {
            get {
                return ResourceManager.GetString("sw9802", resourceCulture);
            }
        }

        internal static string sw9804 {
            get {
                return ResourceManager.GetString("sw9804", resourceCulture);
            }
        }

        internal static string sw9835 {
            get {
                return ResourceManager.GetString("sw9835", resourceCulture);
            }
        }

        internal static string sw9840 {
            get {
                return ResourceManager.GetString("sw9840", resourceCulture);
            }
        }

        internal static string sw9850 {
            get {
                return ResourceManager.GetString("sw9850", resourceCulture);
            }
        }

        internal static string sw9862 {
            get {
                return ResourceManager.GetString("sw9862", resourceCulture);
            }
        }

        internal static string sw9985 {
            get {
                return ResourceManager.GetString("sw9985", resourceCulture);
            }
        }

        internal static string sw9986 {
            get {
                return ResourceManager.GetString("sw9986", resourceCulture);
            }
        }

        internal static string sw9987 {
            get {
                return ResourceManager.GetString("sw9987", resourceCulture);
            }
        }

        internal static string sw9988 {
            get {
                return ResourceManager.GetString("sw9988", resourceCulture);
            }
        }

        internal static string sw99900 {
            get {
                return ResourceManager.GetString("sw99900", resourceCulture);
            }
        }

        internal static string sw99904 {
            get {
                return ResourceManager.GetString("sw99904", resourceCulture);
            }
        }

        internal static string sw9A00 {
            get {
                return ResourceManager.GetString("sw9A00", resourceCulture);
            }
        }

        internal static string sw9A04 {
            get {
                return ResourceManager.GetString("sw9A04", resourceCulture);
            }
        }

        internal static string sw9A71 {
            get {
                return ResourceManager.GetString("sw9A71", resourceCulture);
            }
        }

        internal static string sw9A72 {
            get {
                return ResourceManager.GetString("sw9A72", resourceCulture);
            }
        }

        internal static string sw9D05 {
            get {
                return ResourceManager.GetString("sw9D05", resourceCulture);
            }
        }

        internal static string sw9D07 {
            get {
                return ResourceManager.GetString("sw9D07", resourceCulture);
            }
        }

        internal static string sw9D08 {
            get {
                return ResourceManager.GetString("sw9D08", resourceCulture);
            }
        }

        internal static string sw9D09 {
            get {
                return ResourceManager.GetString("sw9D09", resourceCulture);
            }
        }

        internal static string sw9D0A {
            get {
                return ResourceManager.GetString("sw9D0A", resourceCulture);
            }
        }

        internal static string sw9D10 {
            get {
                return ResourceManager.GetString("sw9D10", resourceCulture);
            }
        }

        internal static string sw9D11 {
            get {
                return ResourceManager.GetString("sw9D11", resourceCulture);
            }
        }

        internal static string sw9D12 {
            get {
                return ResourceManager.GetString("sw9D12", resourceCulture);
            }
        }

        internal static string sw9D13 {
            get {
                return ResourceManager.GetString("sw9D13", resourceCulture);
            }
        }

        internal static string sw9D14 {
            get {
                return ResourceManager.GetString("sw9D14", resourceCulture);
            }
        }

        internal static string sw9D15 {
            get {
                return ResourceManager.GetString("sw9D15", resourceCulture);
            }
        }

        internal static string sw9D17 {
            get {
                return ResourceManager.GetString("sw9D17", resourceCulture);
            }
        }

        internal static string sw9D18 {
            get {
                return ResourceManager.GetString("sw9D18", resourceCulture);
            }
        }

        internal static string sw9D19 {
            get {
                return ResourceManager.GetString("sw9D19", resourceCulture);
            }
        }

        internal static string sw9D1A {
            get {
                return ResourceManager.GetString("sw9D1A", resourceCulture);
            }
        }

        internal static string sw9D1B {
            get {
                return ResourceManager.GetString("sw9D1B", resourceCulture);
            }
        }

        internal static string sw9D1D {
            get {
                return ResourceManager.GetString("sw9D1D", resourceCulture);
            }
        }

        internal static string sw9D1E {
            get {
                return ResourceManager.GetString("sw9D1E", resourceCulture);
            }
        }

        internal static string sw9D1F {
            get {
                return ResourceManager.GetString("sw9D1F", resourceCulture);
            }
        }

        internal static string sw9D20 {
            get {
                return ResourceManager.GetString("sw9D20", resourceCulture);
            }
        }

        internal static string sw9D21 {
            get {
                return ResourceManager.GetString("sw9D21", resourceCulture);
            }
        }

        internal static string sw9D30 {
            get {
                return ResourceManager.GetString("sw9D30", resourceCulture);
            }
        }

        internal static string sw9D31 {
            get {
                return ResourceManager.GetString("sw9D31", resourceCulture);
            }
        }

        internal static string sw9D32 {
            get {
                return ResourceManager.GetString("sw9D32", resourceCulture);
            }
        }

        internal static string sw9D40 {
            get {
                return ResourceManager.GetString("sw9D40", resourceCulture);
            }
        }

        internal static string sw9D41 {
            get {
                return ResourceManager.GetString("sw9D41", resourceCulture);
            }
        }

        internal static string sw9D42 {
            get {
                return ResourceManager.GetString("sw9D42", resourceCulture);
            }
        }

        internal static string sw9D43 {
            get {
                return ResourceManager.GetString("sw9D43", resourceCulture);
            }
        }

        internal static string sw9D44 {
            get {
                return ResourceManager.GetString("sw9D44", resourceCulture);
            }
        }

        internal static string sw9D45 {
            get {
                return ResourceManager.GetString("sw9D45", resourceCulture);
            }
        }

        internal static string sw9D50 {
            get {
                return ResourceManager.GetString("sw9D50", resourceCulture);
            }
        }

        internal static string sw9D51 {
            get {
                return ResourceManager.GetString("sw9D51", resourceCulture);
            }
        }

        internal static string sw9D52 {
            get {
                return ResourceManager.GetString("sw9D52", resourceCulture);
            }
        }

        internal static string sw9D53 {
            get {
                return ResourceManager.GetString("sw9D53", resourceCulture);
            }
        }

        internal static string sw9D54 {
            get {
                return ResourceManager.GetString("sw9D54", resourceCulture);
            }
        }

        internal static string sw9D55 {
            get {
                return ResourceManager.GetString("sw9D55", resourceCulture);
            }
        }

        internal static string sw9D56 {
            get {
                return ResourceManager.GetString("sw9D56", resourceCulture);
            }
        }

        internal static string sw9D57 {
            get {
                return ResourceManager.GetString("sw9D57", resourceCulture);
            }
        }

        internal static string sw9D60 {
            get {
                return ResourceManager.GetString("sw9D60", resourceCulture);
            }
        }

        internal static string sw9D61 {
            get {
                return ResourceManager.GetString("sw9D61", resourceCulture);
            }
        }

        internal static string sw9D62 {
            get {
                return ResourceManager.GetString("sw9D62", resourceCulture);
            }
        }

        internal static string sw9D63 {
            get {
                return ResourceManager.GetString("sw9D63", resourceCulture);
            }
        }

        internal static string sw9D64 {
            get {
                return ResourceManager.GetString("sw9D64", resourceCulture);
            }
        }

        internal static string sw9E00 {
            get {
                return ResourceManager.GetString("sw9E00", resourceCulture);
            }
        }

        internal static string sw9E04 {
            get {
                return ResourceManager.GetString("sw9E04", resourceCulture);
            }
        }

        internal static string sw9F00 {
            get {
                return ResourceManager.GetString("sw9F00", resourceCulture);
            }
        }

        internal static string sw9F04 {
            get {
                return ResourceManager.GetString("sw9F04", resourceCulture);
            }
        }

        internal static string sw9FXX {
            get {
                return ResourceManager.GetString("sw9FXX", resourceCulture);
            }
        }

        internal static string sw9xXX {
            get {
                return ResourceManager.GetString("sw9xXX", resourceCulture);
            }
        }
    }
}
