namespace Dormebex.NUtilLibrary {
    /// <summary>
    /// Takes a C MakeLegal axport struck and copies its fields within a neat CLR exstensible class. 
    /// </summary>
    public class CElementReport {
        /// <summary>
        /// Arguments are positional and mostly int, so swapping two in a call compiles silently and
        /// mislabels the counts. Keep the call order aligned with the parameter list.
        /// </summary>
        public CElementReport( int olddim , int newdim , int npointseliminated , int nedgeseliminated , 
            int nopenfaceseliminated , int nfacesmanipulated , int nfacemergesperformed , int ntriedhealer , 
                                int ntriedhealer2 , int firstp , int secondp , eElementReportErrorCode errc ) {
            this.Olddim = olddim;
            this.Newdim = newdim;
            this.Npointseliminated = npointseliminated;
            this.Nedgeseliminated = nedgeseliminated;
            this.Nopenfaceseliminated = nopenfaceseliminated;
            this.Nfacesmanipulated = nfacesmanipulated;
            this.Nfacemergesperformed = nfacemergesperformed;
            this.Ntriedhealer = ntriedhealer;
            this.Ntriedhealer2 = ntriedhealer2;
            // firstp may index a point, an edge or a warped face. Nothing here records which, so
            // Errorcode is the only context for reading it.
            this.First_identical_point_or_edge_or_warped_face_index = firstp;
            // secondp pairs with firstp for identical points or edges and has no warped-face
            // meaning.
            this.Second_identical_point_or_edge_index = secondp;
            this.Errorcode = errc;
        }
        public int Olddim {   // Old dimension
            get;
            set;
        }
        public int Newdim {   // New dimension
            get;
            set;
        }
        public int Npointseliminated {   // How many points have been eliminated by merging
            get;
            set;
        }
        public int Nedgeseliminated {   // How many edges have been eliminated by merging
            get;
            set;
        }
        /// <summary>
        /// Per its label, this count may combine fused and added faces, so it is not a plain
        /// elimination total.
        /// </summary>
        public int Nopenfaceseliminated {   // How many open faces have been eliminated (- fused and + added)
            get;
            set;
        }
        public int Nfacesmanipulated {   // How many faces have been manipulated
            get;
            set;
        }
        public int Nfacemergesperformed {   // How many times have face merges been performed on the same face (BIG NUMBER - bad)
            get;
            set;
        }
        public int Ntriedhealer {   // How many times has the healer been tried
            get;
            set;
        }
        public int Ntriedhealer2 {   // How many times has the healer2 been tried
            get;
            set;
        }

        public int First_identical_point_or_edge_or_warped_face_index {
            get;
            set;
        }
        public int Second_identical_point_or_edge_index {
            get;
            set;
        }
        public eElementReportErrorCode Errorcode {
            get;
            set;
        }
    }
}
