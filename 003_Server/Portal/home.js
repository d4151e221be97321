// Shows why a Google sign-in came back to the homepage.
const login = new URLSearchParams(location.search).get("login");
if (login) document.getElementById("status").textContent = login === "denied" ? "This Google account has no access." : "Sign-in failed.";
